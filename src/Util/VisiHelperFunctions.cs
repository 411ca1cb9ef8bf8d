/*
 * Writes rows into Visio ShapeSheet sections and reads and writes named SolutionXML in documents.
 * Each Add* method works in the same order: it creates the section if absent, reuses the row of
 * that name if it exists or adds a named row, then writes that row's cells, so repeating a call
 * updates one row rather than adding another. Arguments meant as text are quoted through
 * StringToFormulaString; the others go in as raw formulas. SetDocumentXml wraps data in a
 * SolutionXML root and GetDocumentXml strips it off again. The shape helpers find a shape on the
 * active page by name, select it and can zoom to it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.Office.Interop.Visio;
using AldeVio;
using AldeVio.Util;
using Cell = Microsoft.Office.Interop.Visio.Cell;

namespace AldeVio.Util
{
    public static class VisiHelperFunctions
    {
        #region Public Methods

        /// <summary>
        /// Returns false only for a null shape and true once the row is written. Visio errors reach
        /// the caller through the rethrow.
        /// </summary>
        public static bool AddUserCell(Shape addedToShape,
                                       string localRowName,
                                       string rowNameU,
                                       string prompt,
                                       string value
            )
        {
            short rowNum = -1;
            Cell cell;
            bool returnValue = false;

            if (addedToShape == null)
            {
                return false;
            }

            // A row that already exists as User.<localRowName> is reused, so its earlier prompt
            // and value stay unless they are overwritten below.
            try
            {


                // Doorzoekt de formules of een 'User' sectie bestaat
                if (addedToShape.get_SectionExists((short) VisSectionIndices.visSectionUser, (short)VisExistsFlags.visExistsAnywhere) == 0)
                {
                    // Wanneer hij niet bestaat wordt hij toegevoegd
                    addedToShape.AddSection((short) VisSectionIndices.visSectionUser);
                }

                //  Doorzoekt de sectie van de vorm als het item al bestaat
                if (addedToShape.get_CellExistsU("User." + localRowName, (short)VisExistsFlags.visExistsAnywhere) != 0)
                {
                    //  Haalt dan het itemnummer op
                    rowNum = addedToShape.get_CellsU("User." + localRowName).Row;
                }
                else
                {
                    //  Maakt anders een nieuw item aan en koppelt het nummer aan deze variabele
                    rowNum = addedToShape.AddNamedRow((short) VisSectionIndices.visSectionUser, localRowName, 0);
                }

                //  Wanneer het item nog niet aanwezig was dan wordt de waarde(rownum) nu uitgelezen en als itemnummer opgeslagen
                cell = addedToShape.CellsSRC[(int) VisSectionIndices.visSectionUser, rowNum, (int) VisCellIndices.visUserPrompt];
                // Text starting with "=" is written as a raw formula with FormulaForceU, which
                // also overwrites guarded cells. Other non-empty text is stored as a quoted
                // string. Empty text leaves the cell unchanged.
                if (prompt.StartsWith("="))
                {
                    cell.FormulaForceU = prompt;
                }
                else if (prompt.Length > 0)
                {
                    SetCellValueToString(cell, prompt);
                }

                cell = addedToShape.CellsSRC[(int) VisSectionIndices.visSectionUser, rowNum, (int) VisCellIndices.visUserValue];
                // The value follows the same rule as the prompt. A null prompt or value throws at
                // StartsWith.
                if (value.StartsWith("="))
                {
                    cell.FormulaForceU = value;
                }
                else if (value.Length > 0)
                {
                    SetCellValueToString(cell, value);
                }

                // Setting RowNameU on a cell sets the universal name of its whole row. The rename
                // is skipped when rowNameU is null, empty or the same as the local name. It comes
                // last, after both cells have been reached by row index.
                if (rowNameU != null && localRowName != rowNameU && rowNameU.Length > 0)
                {
                    cell.RowNameU = rowNameU;
                }

                returnValue = true;
            }
            catch (Exception)
            {
                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// Adds or updates a Prop row on the document's own ShapeSheet, not on a shape, and returns
        /// false only for a null document. Unlike AddUserCell, every field passes through
        /// SetCellValueToString. Each field, even text starting with "=", is therefore stored as a
        /// quoted string, and a null field becomes the empty string.
        /// </summary>
        public static bool AddCustomProperty(Document addedToDocument,
                                             string localRowName,
                                             string rowNameU,
                                             string labelName,
                                             VisCellVals propType,
                                             string format,
                                             string prompt,
                                             bool askOnDrop,
                                             bool hidden,
                                             string sortKey
            )
        {
            short rowNum = -1;
            Cell cell;

            bool returnValue = false;

            if (addedToDocument == null)
            {
                return false;
            }

            try
            {
                


                if (addedToDocument.DocumentSheet.get_SectionExists((short) VisSectionIndices.visSectionProp, (short)VisExistsFlags.visExistsAnywhere) == 0)
                {
                    addedToDocument.DocumentSheet.AddSection((short) VisSectionIndices.visSectionProp);
                }

                if (addedToDocument.DocumentSheet.get_CellExistsU("Prop." + localRowName, (short)VisExistsFlags.visExistsAnywhere) != 0)
                {
                    rowNum = addedToDocument.DocumentSheet.get_CellsU("Prop." + localRowName).Row;
                }
                else
                {
                    rowNum = addedToDocument.DocumentSheet.AddNamedRow((short) VisSectionIndices.visSectionProp, localRowName,
                                                                       0);
                }

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsPrompt];
                // The row is renamed through the prompt cell before the other cells are written.
                // Those later writes address the row by index, so the rename does not affect them.
                SetCellValueToString(cell, prompt);

                if (rowNameU != null && localRowName != rowNameU && rowNameU.Length > 0)
                {
                    cell.RowNameU = rowNameU;
                }

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsLabel];
                SetCellValueToString(cell, labelName);

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsFormat];
                SetCellValueToString(cell, format);

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsSortKey];
                SetCellValueToString(cell, sortKey);

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsType];
                // The enum is written as its short number in invariant culture and quoted like the
                // other fields; a type whose value is 2 gives the formula "2", quotes included.
                SetCellValueToString(cell, ((short) propType).ToString(CultureInfo.InvariantCulture));

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsInvis];
                // bool.ToString gives True or False, so these cells receive the quoted text "True"
                // or "False".
                SetCellValueToString(cell, hidden.ToString(CultureInfo.InvariantCulture));

                cell = addedToDocument.DocumentSheet.CellsSRC[(int) VisSectionIndices.visSectionProp, rowNum,
                    (int) VisCellIndices.visCustPropsAsk];
                SetCellValueToString(cell, askOnDrop.ToString(CultureInfo.InvariantCulture));

                cell = addedToDocument.DocumentSheet.CellsU["Prop." + (string.IsNullOrEmpty(rowNameU) ? localRowName : rowNameU)];

                returnValue = true;
            }
            catch (Exception)
            {
                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// There is no null check, so a null shape throws at the first section test. Only menu and
        /// tagName are quoted. Action, buttonFace, readOnly, sortKey, isChecked, beginGroup,
        /// disabled and invisible go straight into FormulaU, so literal text for them must already
        /// carry its own quotes.
        /// </summary>
        public static void AddActionRow(Shape targetShape,
                                        string rowName,
                                        string action,
                                        string menu,
                                        string buttonFace,
                                        string tagName,
                                        string readOnly,
                                        string sortKey,
                                        string isChecked,
                                        string invisible,
                                        string disabled,
                                        string beginGroup)
        {
            var stringToFormulaString = new StringToFormulaString();

            try
            {
                if (targetShape.get_SectionExists((short) VisSectionIndices.visSectionAction, (short)VisExistsFlags.visExistsAnywhere) == 0)
                {
                    targetShape.AddSection((short) VisSectionIndices.visSectionAction);
                }

                //If the row already exists, you will get the index of an existing action row.
                short actionRow;
                // An Actions row with this name is reused and all its cells are rewritten, so
                // repeated calls update one menu entry instead of adding duplicates.
                if (targetShape.get_CellExistsU("Actions." + rowName, (short)VisExistsFlags.visExistsAnywhere) != 0)
                {
                    actionRow = targetShape.get_CellsU("Actions." + rowName).Row;
                }
                else
                {
                    actionRow = targetShape.AddNamedRow((short) VisSectionIndices.visSectionAction, rowName, 0);
                }

                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionAction].FormulaU = action;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionMenu].FormulaU =
                    stringToFormulaString.StringToFormulaForString(menu);
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionTagName].FormulaU =
                    stringToFormulaString.StringToFormulaForString(tagName);
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionButtonFace]
                           .FormulaU = buttonFace;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionReadOnly].FormulaU
                    = readOnly;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionSortKey].FormulaU
                    = sortKey;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionChecked].FormulaU =
                    isChecked;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionBeginGroup].FormulaU =
                    beginGroup;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionDisabled].FormulaU
                    = disabled;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionAction, actionRow, (int) VisCellIndices.visActionInvisible].FormulaU =
                    invisible;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Follows AddActionRow's section-and-row pattern on the SmartTag section. Only tagName and
        /// description are quoted; the position, justification, face and disabled arguments are raw
        /// formulas.
        /// </summary>
        public static void AddSmartTagRow(Shape targetShape,
                                          string rowName,
                                          string tagName,
                                          string description,
                                          string xLocation,
                                          string yLocation,
                                          string xJustify,
                                          string yJustify,
                                          string displayMode,
                                          string faceID,
                                          string disabled
            )
        {
            var stringToFormulaString = new StringToFormulaString();

            try
            {
                if (targetShape.get_SectionExists((short) VisSectionIndices.visSectionSmartTag, (short)VisExistsFlags.visExistsAnywhere) == 0)
                {
                    targetShape.AddSection((short) VisSectionIndices.visSectionSmartTag);
                }

                short smartTagRow;
                if (targetShape.get_CellExistsU("SmartTags." + rowName, (short)VisExistsFlags.visExistsAnywhere) != 0)
                {
                    smartTagRow = targetShape.get_CellsU("SmartTags." + rowName).Row;
                }
                else
                {
                    smartTagRow = targetShape.AddNamedRow((short) VisSectionIndices.visSectionSmartTag, rowName, 0);
                }

                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagName].FormulaU =
                    stringToFormulaString.StringToFormulaForString(tagName);
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagDescription]
                           .FormulaU = stringToFormulaString.StringToFormulaForString(description);
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagXTrigger].FormulaU
                    = xLocation;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagYTrigger].FormulaU
                    = yLocation;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagXJustify].FormulaU
                    = xJustify;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagYJustify].FormulaU
                    = yJustify;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagButtonFace]
                           .FormulaU = faceID;
                // A leading "=" is added here, so callers pass the bare expression; for example
                // "2" becomes the formula "=2".
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagDisplayMode]
                           .FormulaU = "=" + displayMode;
                targetShape.CellsSRC[(int) VisSectionIndices.visSectionSmartTag, smartTagRow, (int) VisCellIndices.visSmartTagDisabled].FormulaU
                    = disabled;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Quotes newValue with StringToFormulaString before assigning FormulaU; null becomes the
        /// empty string literal.
        /// </summary>
        private static void SetCellValueToString(Cell formulaCell, string newValue)
        {
            try
            {
                var stringConvert = new StringToFormulaString();

                formulaCell.FormulaU = stringConvert.StringToFormulaForString(newValue);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null if either argument is null, the empty string if the document's bool indexer
        /// reports no SolutionXML of that name, and otherwise the stored element's inner XML. Data
        /// written with SetDocumentXml therefore comes back without its SolutionXML root.
        /// </summary>
        public static string GetDocumentXml(Document sourceDocument, string solutionXmlName)
        {
            if (sourceDocument == null || solutionXmlName == null)
            {
                return null;
            }

            string solutionXmlData = "";
            try
            {
                // Test de aanwezigheid van een lønkstuk XML
                if (sourceDocument[solutionXmlName])
                {
                    solutionXmlData = GetSolutionXmlData(sourceDocument.SolutionXMLElement[solutionXmlName]);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return solutionXmlData;
        }

        /// <summary>
        /// Null arguments give false. Otherwise the result is the same bool indexer that
        /// GetDocumentXml checks before reading.
        /// </summary>
        public static bool DocumentXMLExists(Document targetDocument, string solutionXmlName)
        {
            if (targetDocument == null || solutionXmlName == null)
            {
                return false;
            }

            try
            {
                // Test de aanwezigheid van een lønkstuk XML
                return targetDocument[solutionXmlName];
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Null arguments return without writing anything. Otherwise the wrapped string is stored
        /// under the name and replaces any element already stored under it.
        /// </summary>
        public static void SetDocumentXml(Document targetDocument, string solutionXmlName, string solutionXmlData)
        {
            if (targetDocument == null || solutionXmlName == null || solutionXmlData == null)
            {
                return;
            }

            try
            {
                string solutionXmlTemp = BuildSolutionXmlString(solutionXmlName, solutionXmlData);
                targetDocument.SolutionXMLElement[solutionXmlName] = solutionXmlTemp;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Wraps the data as &lt;SolutionXML Name="..."
        /// xmlns:AldeVio="..."&gt;data&lt;/SolutionXML&gt;. An empty name omits the Name
        /// attribute. The data must be a well-formed fragment, or InnerXml throws an XmlException.
        /// </summary>
        private static string BuildSolutionXmlString(string solutionXmlName, string solutionXmlData)
        {
            //create an XML Document
            var xmlDocument = new XmlDocument();

            // An XmlException from a malformed fragment reaches the caller, and nothing is stored,
            // because SetDocumentXml assigns only a returned string.
            try
            {
                xmlDocument.LoadXml("<SolutionXML/>");
                XmlElement rootElement = xmlDocument.DocumentElement;

                //Append "Name" attribute to the root element.
                XmlAttribute rootElementNameAttribute;
                if (solutionXmlName.Length > 0)
                {
                    rootElementNameAttribute = xmlDocument.CreateAttribute("Name");
                    rootElementNameAttribute.Value = solutionXmlName;
                    rootElement.Attributes.Append(rootElementNameAttribute);
                }

                // Append the namespace to the root element.

                rootElementNameAttribute = xmlDocument.CreateAttribute("xmlns:AldeVio");
                // The prefix is declared before InnerXml is assigned. InnerXml parses in the
                // element's namespace context, so the data may use the AldeVio prefix.
                rootElementNameAttribute.Value = "http://schemas.example/Schemas";
                rootElement.Attributes.Append(rootElementNameAttribute);

                // Add the XML string to the root element.
                rootElement.InnerXml = solutionXmlData;
            }
            catch (Exception)
            {
                throw;
            }

            // Serialises the whole document. It was loaded from a bare element, so the string has
            // no XML declaration and starts with <SolutionXML.
            return xmlDocument.InnerXml;
        }

        /// <summary>
        /// Reverses BuildSolutionXmlString: it parses the stored string and returns the root's
        /// inner XML, which drops the root element and its Name and namespace attributes. A
        /// malformed string throws XmlException to the caller.
        /// </summary>
        private static string GetSolutionXmlData(string solutionXmlString)
        {
            string solutionXmlData = "";
            try
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(solutionXmlString);
                solutionXmlData = xmlDocument.DocumentElement.InnerXml;
            }
            catch (Exception)
            {
                throw;
            }

            return solutionXmlData;
        }

        /// <summary>
        /// Does nothing if there is no active page or no shape of that name is found. Otherwise it
        /// selects the shape and fits the window to the shape's extents plus a margin. Errors go to
        /// ExceptionHandler with displayError set to true.
        /// </summary>
        public static void ZoomToShapeByName(string shapeName)
        {
            try
            {
                if (Globals.ThisAddIn.Application.ActivePage == null)
                {
                    return;
                }

                Shape shape = GetShapeByName(Globals.ThisAddIn.Application.ActivePage, shapeName);
                if (shape == null)
                {
                    return;
                }

                // The first call clears the current selection, so after the second call only this
                // shape is selected.
                shape.Application.ActiveWindow.Select(shape, (short) VisSelectArgs.visDeselectAll);
                shape.Application.ActiveWindow.Select(shape, (short) VisSelectArgs.visSelect);
                //Zoom the window to the bounding box of the shape
                double left, bottom, right, top;
                shape.VisualBoundingBox((short) VisBoundingBoxArgs.visBBoxExtents, out left, out bottom,
                                        out right, out top);

                // The margin on every side is half the shape's width. For left 0, bottom 0, right
                // 2 and top 1, midLength is 1, so the view rectangle starts at left -1 and top 2,
                // with width 4 and height 3.
                double midLength = (right - left)*0.5;

                shape.Application.ActiveWindow.SetViewRect(left - midLength,
                                                           top + midLength,
                                                           2*midLength + (right - left),
                                                           2*midLength + (top - bottom));
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "VisiHelperFunctions.ZoomToShapeByName", true);
            }
        }

        /// <summary>
        /// Returns null for a null page or an empty name; a null name throws at Length, before the
        /// try. The test compares each top-level shape's local Name exactly and case-sensitively,
        /// and the shape is then fetched by universal name through ItemU. An exception from either
        /// step is swallowed and gives null.
        /// </summary>
        public static Shape GetShapeByName(Page page, string shapeName)
        {
            if (page == null || shapeName.Length == 0)
            {
                return null;
            }

            try
            {
                //Search the page for a shape that matches shapeName.
                if (page.Shapes.Cast<Shape>().Any(s => s.Name.Equals(shapeName)))
                {
                    return page.Shapes.ItemU[shapeName];
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        //Sets focus to a shape with a specified name.
        public static void SelectShapeByName(string shapeName)
        {
            // Uses the same lookup as ZoomToShapeByName but selects the shape without changing the
            // view. Errors go to ExceptionHandler with displayError set to false.
            try
            {
                if (Globals.ThisAddIn.Application.ActivePage == null)
                {
                    return;
                }

                Shape shape = GetShapeByName(Globals.ThisAddIn.Application.ActivePage, shapeName);
                if (shape == null)
                {
                    return;
                }

                shape.Application.ActiveWindow.Select(shape, (short) VisSelectArgs.visDeselectAll);
                shape.Application.ActiveWindow.Select(shape, (short) VisSelectArgs.visSelect);
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "VisiHelperFunctions.SelectShapeByName", false);
            }
        }

        #endregion Private Methods
    }
}
