/*
 * Tests Checklist using items whose conditions are lambdas over local flags. Flipping a flag and
 * calling UpdateProperties recomputes IsReady, Label and IsWarning without rebuilding the list.
 */
using Galroza.Screens.ExerciseScreen.ViewModel;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class ChecklistTests
    {
        [Fact]
        public void TheFirstUnfinishedItemIsShownUntilAllAreDone()
        {
            // The item condition lambdas capture these locals, so later changes to them are seen
            // by the next UpdateProperties.
            var hardwareReady = false;
            var calibrated = false;
            var shownHardwareBox = 0;
            var checklist = new Checklist();
            // The third argument marks the item as a warning, and the fourth is the action
            // ThingToDo runs. Here that action counts its calls so the test can check it ran once.
            checklist.AddItem(new ChecklistItem("Connect to Hardware", () => hardwareReady, true, () => shownHardwareBox++));
            checklist.AddItem(new ChecklistItem("Calibrate Force", () => calibrated, false, () => { }));

            checklist.UpdateProperties();
            Assert.False(checklist.IsReady);
            Assert.Equal("Connect to Hardware", checklist.Label);
            Assert.True(checklist.IsWarning);
            checklist.ThingToDo();
            Assert.Equal(1, shownHardwareBox);

            // Once the first item's condition holds, the label moves to the second item, whose
            // warning flag is false.
            hardwareReady = true;
            checklist.UpdateProperties();
            Assert.Equal("Calibrate Force", checklist.Label);
            Assert.False(checklist.IsWarning);

            calibrated = true;
            checklist.UpdateProperties();
            Assert.True(checklist.IsReady);
        }

        [Fact]
        public void ResettingDropsTheItemsOfTheOldMovementMode()
        {
            var checklist = new Checklist();
            checklist.AddItem(new ChecklistItem("Confirm Positions", () => false, true, () => { }));
            checklist.UpdateProperties();
            Assert.False(checklist.IsReady);

            // Reset is expected to drop every item, so the empty checklist then reads as ready.
            checklist.Reset();
            checklist.UpdateProperties();

            Assert.True(checklist.IsReady);
        }
    }
}
