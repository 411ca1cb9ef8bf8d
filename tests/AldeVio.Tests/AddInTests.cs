/*
 * xUnit tests of the add-in's Visio helpers, ribbon and XML readers. The document tests start a
 * new Visio Application, add a blank drawing, then write document XML, user cells and custom
 * properties and read them back from the document sheet. The ribbon tests check the image painted
 * from a control's Tag and the custom UI XML, and that Ribbon_Load keeps the ribbon object in
 * ThisAddIn.e_ribbon. The last two tests pass small XML fragments through an XmlReader into
 * PredecessorLink and TaskVm. Control and RibbonUI are minimal Office ribbon interface
 * implementations, so the ribbon callbacks can be called without a loaded ribbon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using AldeVio.Model;
using AldeVio.Util;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Visio;
using Xunit;

namespace AldeVio.Tests
{
    public class AddInTests
    {
        /// <summary>
        /// The ribbon callbacks take an IRibbonControl; of its members, only Tag is set by the test
        /// that uses this class.
        /// </summary>
        private class Control : IRibbonControl
        {
            public string Id { get; set; }
            public object Context { get; set; }
            public string Tag { get; set; }
        }

        /// <summary>
        /// Both methods do nothing, because Ribbon_Load only needs an instance to keep, and the
        /// test compares it by reference.
        /// </summary>
        private class RibbonUI : IRibbonUI
        {
            public void InvalidateControl(string ControlID) { }
            public void ActivateTab(string ControlID) { }
        }

        /// <summary>
        /// Each call starts its own Visio Application; an empty template name gives a blank
        /// drawing, so no earlier test leaves data in it.
        /// </summary>
        private static Document NewDrawing()
        {
            return new Application().Documents.Add("");
        }

        [Fact]
        public void DocumentXmlIsStoredAndReadBack()
        {
            Document doc = NewDrawing();
            // Before any write, the key is absent and the getter returns an empty string, not
            // null.
            Assert.False(VisiHelperFunctions.DocumentXMLExists(doc, "TT"));
            Assert.Equal("", VisiHelperFunctions.GetDocumentXml(doc, "TT"));

            VisiHelperFunctions.SetDocumentXml(doc, "TT", "<Project Name=\"A\" />");
            // The same key is written twice, so the second write must replace the first rather
            // than add another entry.
            VisiHelperFunctions.SetDocumentXml(doc, "TT", "<Project Name=\"B\" />");

            Assert.True(VisiHelperFunctions.DocumentXMLExists(doc, "TT"));
            Assert.Equal("<Project Name=\"B\" />", VisiHelperFunctions.GetDocumentXml(doc, "TT"));
            // A null document gives null, unlike the empty string returned for a missing key.
            Assert.Null(VisiHelperFunctions.GetDocumentXml(null, "TT"));
        }

        [Fact]
        public void UserCellIsAddedThenReused()
        {
            Shape sheet = NewDrawing().DocumentSheet;

            // A null sheet is refused with false, not an exception.
            Assert.False(VisiHelperFunctions.AddUserCell(null, "AldeVio", "AldeVio", "p", "v"));
            Assert.True(VisiHelperFunctions.AddUserCell(sheet, "AldeVio", "AldeVio", "\"Monday\"", "\"C:\\a.xml\""));
            // This call uses the same row name as the previous one, so it must reuse that row: one
            // user row remains, holding this call's value 1 and prompt Tuesday.
            Assert.True(VisiHelperFunctions.AddUserCell(sheet, "AldeVio", "AldeVio", "Tuesday", "1"));

            Assert.Equal(1, sheet.get_RowCount((short)VisSectionIndices.visSectionUser));
            Cell value = sheet.CellsU["User.AldeVio"];
            // The prompt cell is reached by section, row and cell index, with the row taken from
            // the value cell, because both cells sit in the same user row.
            Cell prompt = sheet.CellsSRC[(short)VisSectionIndices.visSectionUser, value.Row, (short)VisCellIndices.visUserPrompt];
            Assert.Equal("1", value.ResultStr[""]);
            Assert.Equal("Tuesday", prompt.ResultStr[""]);
        }

        [Fact]
        public void CustomPropertyIsWrittenAsQuotedStringsOnTheDocumentSheet()
        {
            Document doc = NewDrawing();
            VisiHelperFunctions.AddCustomProperty(doc, "Source", "Source", "Source file", default(VisCellVals), "", "Where from", false, true, "1");
            // The second call repeats the property name and must overwrite the first: the label
            // Source, the prompt Where and an Invis of False must remain in the single Prop row.
            VisiHelperFunctions.AddCustomProperty(doc, "Source", "Source", "Source", default(VisCellVals), "", "Where", false, false, "1");

            Shape sheet = doc.DocumentSheet;
            short row = sheet.CellsU["Prop.Source"].Row;
            Func<VisCellIndices, string> cell = c => sheet.CellsSRC[(short)VisSectionIndices.visSectionProp, row, (short)c].ResultStr[""];
            Assert.Equal(1, sheet.get_RowCount((short)VisSectionIndices.visSectionProp));
            Assert.Equal("Source", cell(VisCellIndices.visCustPropsLabel));
            Assert.Equal("Where", cell(VisCellIndices.visCustPropsPrompt));
            Assert.Equal("False", cell(VisCellIndices.visCustPropsInvis));
            // A null label is accepted, and the call still returns true.
            Assert.True(VisiHelperFunctions.AddCustomProperty(doc, "Author", null, "Author", default(VisCellVals), "", "Who", false, false, "2"));
        }

        [Fact]
        public void FilledRectangleIsPaintedInTheTagColour()
        {
            // The Tag holds the fill colour as red, green and blue numbers; the pixel at 24,24
            // must match that colour, fully opaque.
            Bitmap bitmap = new Ribbon1().GetFilledRectangle(new Control { Tag = "255,128,0" });
            Color pixel = bitmap.GetPixel(24, 24);
            Assert.Equal(Color.FromArgb(255, 255, 128, 0).ToArgb(), pixel.ToArgb());
        }

        [Fact]
        public void RibbonXmlIsEmbeddedAndHoldsTheRefreshedControls()
        {
            var ribbon = new Ribbon1();
            var ui = new RibbonUI();
            // The argument is the ribbon ID that Visio passes for a drawing window.
            XDocument xml = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Visio.Drawing"));
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";

            // The root must be customUI in the Office customUI namespace declared above, so a root
            // without that namespace fails this assert.
            Assert.Equal(ns + "customUI", xml.Root.Name);
            Assert.Equal("Ribbon_Load", (string)xml.Root.Attribute("onLoad"));
            ribbon.Ribbon_Load(ui);
            // Ribbon_Load must store the IRibbonUI it is given in the static field itself, checked
            // by reference and not by equality.
            Assert.Same(ui, ThisAddIn.e_ribbon);

            // Ids are gathered from elements at every depth, and elements without an id attribute
            // are dropped before the membership checks.
            var ids = xml.Descendants().Select(e => (string)e.Attribute("id")).Where(i => i != null).ToList();
            foreach (string id in new[] { "TabAldeVio", "TabRMTasks", "checkBoxTTHighlightCritical", "editBoxTTSlackThreshold",
                                          "buttonTTReshapeText", "buttonTTRotateText", "buttonTTChangeCase", "buttonTTReverseLink",
                                          "checkBoxTTDataDate", "checkBoxTTImportedLinks", "checkBoxTTProgress", "buttonTTOutlineWindow" })
                Assert.Contains(id, ids);
        }

        [Fact]
        public void PredecessorLinkIsReadFromItsElement()
        {
            const string xml = "<PredecessorLink><PredecessorUID>7</PredecessorUID><Type>3</Type>" +
                               "<CrossProject>0</CrossProject><LinkLag>4800</LinkLag><LagFormat>7</LagFormat></PredecessorLink>";
            var link = new PredecessorLink();
            // ReadSubtree keeps reading inside PredecessorLink. At every node all five names are
            // offered to AddReaderValue, so each field must be taken only from the element of the
            // same name.
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                using (XmlReader sub = reader.ReadSubtree())
                    while (sub.Read())
                        foreach (string name in new[] { "PredecessorUID", "Type", "CrossProject", "LinkLag", "LagFormat" })
                            link.AddReaderValue(sub, name);
            }

            Assert.Equal(7, link.PredecessorUID);
            Assert.Equal(3, link.Type);
            Assert.Equal(4800L, link.LinkLag);
            Assert.Equal(7, link.LagFormat);
        }

        [Fact]
        public void TaskElementsWithoutWhitespaceBetweenAreAllRead()
        {
            var task = new AldeVio.ViewModel.TaskVm();
            // The child elements follow each other with no whitespace between them. OutlineLevel
            // comes last, so it is read only if no earlier element causes the reader to step over
            // it.
            using (XmlReader reader = XmlReader.Create(new StringReader("<Task><UID>3</UID><OutlineNumber>1.2</OutlineNumber><OutlineLevel>2</OutlineLevel></Task>")))
            {
                reader.MoveToContent();
                task.AddTaskFromReader(reader);
            }
            Assert.Equal(2, task.OutlineLevel);
        }
    }
}
