/*
 * Holds one legend entry for binding: a name, a count and a colour kept in three linked forms,
 * which are the Color value, the separate Red, Green and Blue bytes, and an "RGB(r,g,b)" text,
 * plus a Brush built from the colour. Setting Color copies its channels into the bytes and
 * rewrites the text. Setting RGB parses the text, updates the bytes and sets Color with alpha
 * fixed at 130, which rebuilds Brush. The two setters call each other, and the loop ends because
 * each one acts only when its value really changes. Alpha is not touched by either setter.
 */
using System;
using System.Windows.Media;
using AldeVio.Util;

namespace AldeVio.ViewModel
{
    public class LegendItemVm : GalaSoft.MvvmLight.ViewModelBase
    {
        private string _Name;
        private int _Instances;
        private byte _Alpha;
        private byte _Red;
        private byte _Green;
        private byte _Blue;
        private SolidColorBrush _Brush;
        private Color _Color;
        private string _RGB = "";

        public LegendItemVm()
        {
            this.Name = "<name>";
            // Assigning Color runs the whole chain: the channels become 200, RGB becomes
            // "RGB(200,200,200)", and the RGB setter then replaces the opaque colour with alpha
            // 130, so a new item ends with Color (130,200,200,200) and a matching Brush.
            this.Color = Color.FromRgb(200, 200, 200);
        }
        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                if (value != _Name)
                {
                    _Name = value;
                    RaisePropertyChanged(() => Name);
                }
            }
        }

        public int Instances
        {
            get
            {
                return _Instances;
            }

            set
            {
                if (value != _Instances)
                {
                    _Instances = value;
                    RaisePropertyChanged(() => Instances);
                }
            }
        }

        public byte Alpha
        {
            get
            {
                return _Alpha;
            }

            set
            {
                if (value != _Alpha)
                {
                    _Alpha = value;
                    RaisePropertyChanged(() => Alpha);
                }
            }
        }

        public byte Red
        {
            get
            {
                return _Red;
            }

            set
            {
                if (value != _Red)
                {
                    _Red = value;
                    RaisePropertyChanged(() => Red);
                }
            }
        }

        public byte Green
        {
            get
            {
                return _Green;
            }

            set
            {
                if (value != _Green)
                {
                    _Green = value;
                    RaisePropertyChanged(() => Green);
                }
            }
        }

        public byte Blue
        {
            get
            {
                return _Blue;
            }

            set
            {
                if (value != _Blue)
                {
                    _Blue = value;
                    RaisePropertyChanged(() => Blue);
                }
            }
        }

        /// <summary>
        /// Text form of the colour, expected as "RGB(r,g,b)" with each part from 0 to 255.
        /// </summary>
        public string RGB
        {
            get
            {
                return _RGB;
            }

            set
            {
                if (value != _RGB)
                {
                    // The text is stored and announced before parsing, so a string that fails to
                    // parse stays in RGB while the channels and Color keep their earlier values.
                    _RGB = value;
                    RaisePropertyChanged(() => RGB);
                    try
                    {
                        // Empty text only replaces the text. A null value reaches Length and
                        // throws, which lands in the catch below.
                        if (_RGB.Length > 0)
                        {
                            // Removing "RGB(" and ")" and splitting on commas turns
                            // "RGB(10,20,30)" into "10", "20" and "30". Replace is case-sensitive,
                            // so "rgb(10,20,30)" leaves "rgb(10" in the first part and fails to
                            // convert.
                            string[] colorValues = _RGB.Replace("RGB(", "").Replace(")", "").Split(',');
                            // All three parts are converted before any channel property is set, so
                            // a value above 255, a non-number or fewer than three parts throws
                            // with Red, Green and Blue unchanged.
                            byte red = Convert.ToByte(colorValues[0]);
                            byte green = Convert.ToByte(colorValues[1]);
                            this.Blue = Convert.ToByte(colorValues[2]);
                            this.Red = red;
                            this.Green = green;
                            // Going through the Color setter rewrites RGB in canonical form, so
                            // "RGB( 10, 20,30)" ends as "RGB(10,20,30)" after a second pass
                            // through this setter.
                            this.Color = Color.FromArgb(130, this.Red, this.Green, this.Blue);
                            // Brush compares by reference, so this new brush always raises
                            // PropertyChanged, even after the Color setter has just built one.
                            this.Brush = new SolidColorBrush(this.Color);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures from parsing or from the nested setters are passed here, tagged
                        // with this setter's name; the catch itself does not rethrow.
                        ExceptionHandler exh = new ExceptionHandler();
                        exh.HandleException(ex, "LegendItemVm.RGB", true);
                    }
                }
            }
        }

        public SolidColorBrush Brush
        {
            get
            {
                return _Brush;
            }

            set
            {
                if (value != _Brush)
                {
                    _Brush = value;
                    RaisePropertyChanged(() => Brush);
                }
            }
        }

        public Color Color
        {
            get
            {
                return _Color;
            }

            set
            {
                // When only alpha differs, the RGB text stays the same and the given alpha is
                // kept: setting (255,10,20,30) over (130,10,20,30) stays at 255.
                if (value != _Color)
                {
                    _Color = value;
                    RaisePropertyChanged(() => Color);
                    try
                    {
                        // Each channel is assigned only when it differs, so unchanged channels
                        // raise no PropertyChanged.
                        if (this.Red != _Color.R)
                        {
                            this.Red = _Color.R;
                        }
                        if (this.Green != _Color.G)
                        {
                            this.Green = _Color.G;
                        }
                        if (this.Blue != _Color.B)
                        {
                            this.Blue = _Color.B;
                        }
                        // Reaching the RGB setter sets Color again with alpha 130, and that nested
                        // call overwrites _Color. The Brush below is therefore built from the 130
                        // colour, so setting (255,10,20,30) over (130,200,200,200) ends with Color
                        // (130,10,20,30).
                        if (this.RGB != string.Format("RGB({0},{1},{2})", this.Red, this.Green, this.Blue))
                        {
                            this.RGB = string.Format("RGB({0},{1},{2})", this.Red, this.Green, this.Blue);
                        }
                        // Equal parts do not reach the RGB setter, so a colour that differs only in
                        // alpha gets its Brush here.
                        this.Brush = new SolidColorBrush(_Color);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler exh = new ExceptionHandler();
                        exh.HandleException(ex, "LegendItemVm.Color", true);
                    }
                }
            }
        }
    }
}
