/*
 * Tests of TimeTableVm and PageVm against a live Visio document. The first builds a TimeTable
 * master with the Prop and User rows the settings are written to, drops it, and checks that a
 * finish with a time of day is stored as the date alone. The second checks PageWidth after a
 * change of units. The third drops a WBS container holding a task, then checks that disbanding
 * removes the box but keeps the task.
 */
using System;
using System.Linq;
using AldeVio.ViewModel;
using Microsoft.Office.Interop.Visio;
using Xunit;

namespace AldeVio.Tests
{
    public class TimeTableTests
    {
        [Fact]
        public void SettingsWriteDatesWithoutTheTimeOfDay()
        {
            Document doc = new Application().Documents.Add("");
            Master master = doc.Masters.Add();
            master.Name = "TimeTable";
            Shape shape = master.DrawRectangle(0, 0, 10, 2);
            shape.AddSection((short)VisSectionIndices.visSectionProp);
            shape.AddSection((short)VisSectionIndices.visSectionUser);
            // Each row is added by name with tag 0, so the cells exist before SetShapeSettings
            // writes to them on the dropped instance.
            foreach (string prop in new[] { "TimePeriodStart", "TimePeriodFinish", "SelectedPeriodStart", "SelectedPeriodFinish", "ImportDate",
                                            "DataDate", "WeekNumbersStartsOn", "AutoTimePeriod", "ShowWeekNumbers", "ShowDataDate", "ShowProgress",
                                            "ShowCritical", "WeeKNumbersResetAnnually", "TimescaleLocation", "TimePeriodScale", "SlackThreshold",
                                            "HeaderUnits", "IsMetric" })
                shape.AddNamedRow((short)VisSectionIndices.visSectionProp, prop, 0);
            foreach (string user in new[] { "TimescaleLocationIdx", "TimePeriodScaleIdx", "IncludedSummaryTasks" })
                shape.AddNamedRow((short)VisSectionIndices.visSectionUser, user, 0);

            var timeTable = new TimeTableVm();
            // Finish carries a time of day of 17:00, yet the expected ResultIU is the OA date of
            // that day at midnight, a whole number, so any fraction of a day written to the cell
            // fails the test.
            timeTable.Finish = new DateTime(2023, 3, 15, 17, 0, 0);
            // Shape is assigned after Finish and before SetShapeSettings, so the settings go into
            // the cells of this dropped instance.
            timeTable.Shape = doc.Application.ActivePage.Drop(master, 5, 5);
            timeTable.SetShapeSettings();

            Assert.Equal(new DateTime(2023, 3, 15).ToOADate(), timeTable.Shape.CellsU["Prop.TimePeriodFinish"].ResultIU);
        }

        [Fact]
        public void PageWidthIsRecomputedWhenTheUnitsChange()
        {
            // The span from Start to Finish is 70 days, ten weeks; IsMetric is set afterwards, so
            // the expected 4.2 must come from a recalculation when the units change, compared to
            // six decimal places.
            var timeTable = new TimeTableVm { Start = new DateTime(2023, 1, 2), Finish = new DateTime(2023, 3, 13) };
            timeTable.IsMetric = true;
            Assert.Equal(4.2, timeTable.PageWidth, 6);
        }

        [Fact]
        public void WbsDisbandRemovesTheBoxAndKeepsItsTasks()
        {
            Document doc = new Application().Documents.Add("");
            Master master = doc.Masters.Add();
            master.Name = "WBS";
            Shape box = master.DrawRectangle(0, 0, 6, 2);
            foreach (string user in new[] { "msvStructureType", "msvSDContainerNoRibbon" })
                box.AddNamedRow((short)VisSectionIndices.visSectionUser, user, 0);
            // User.msvStructureType set to Container makes the box a Visio container, so
            // AddToContainers can add the task dropped at 2,3, which lies inside the 6 by 2 box
            // centred at 3,3.
            box.CellsU["User.msvStructureType"].FormulaU = "\"Container\"";
            Page page = doc.Application.ActivePage;
            Shape wbs = page.Drop(master, 3, 3);
            Master activity = doc.Masters.Add();
            activity.DrawRectangle(0, 0, 1, 0.25);
            Shape task = page.Drop(activity, 2, 3);
            task.AddToContainers();
            // The WBS shape is selected in the active window before the call, so WBSDisband is
            // expected to act on the window's selection.
            doc.Application.ActiveWindow.Select(wbs, (short)VisSelectArgs.visSelect);

            new PageVm { Page = page }.WBSDisband();

            // Both checks compare shape objects among the page's top-level shapes.
            Assert.DoesNotContain(wbs, page.Shapes.Cast<Shape>());
            Assert.Contains(task, page.Shapes.Cast<Shape>());
        }
    }
}
