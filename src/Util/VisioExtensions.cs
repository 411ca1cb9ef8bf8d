/*
 * Extension methods on Visio documents. They read named SolutionXML either from one document
 * through VisiHelperFunctions.GetDocumentXml or from the first stencil docked in the active
 * drawing window that holds it. IsStencil tests a document by its type or its file extension.
 */
using System;

#region

using Microsoft.Office.Interop.Visio;

#endregion

namespace AldeVio.Util
{
    public static class VisioExtensions
    {
        #region Methods

        public static string GetXmlFromDockedStencil(this Document visioDocument, string xmlName)
        {
            if (visioDocument == null) return string.Empty;

            Application application = visioDocument.Application;

            Window activewindow = application.ActiveWindow;

            if (activewindow == null || activewindow.Type != (short) VisWinTypes.visDrawing) return string.Empty;

            Array docked;

            activewindow.DockedStencils(out docked);

            // Stencils are tried in docked order, each resolved by name through
            // application.Documents, and the first non-empty result wins.
            foreach (string dname in docked)
            {
                if (!string.IsNullOrEmpty(dname))
                {
                    string result = GetXmlFromDocument(application.Documents[dname], xmlName);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
            }
            // Returns null when no docked stencil holds the XML, but the empty string for a null
            // document or a non-drawing active window.
            return null;
        }

        public static string GetXmlFromDocument(this Document visioDocument, string xmlName)
        {
            return VisiHelperFunctions.GetDocumentXml(visioDocument, xmlName);
        }

        public static bool IsStencil(this Document visioDocument)
        {
            string lower = visioDocument.FullName.ToLower();
            return (visioDocument.Type == VisDocumentTypes.visTypeStencil || lower.EndsWith(".vss") ||
                    lower.EndsWith(".vsx") || lower.EndsWith(".vssx") || lower.EndsWith(".vssm"));
        }

        #endregion
    }
}
