/*
 * Checks the wizard's name validation against names a file system would reject. It then checks
 * that Start creates the given folder, switches to loading and raises InspectionOpening with the
 * same DirectoryInfo.
 */
using SoldeNia.Standard.Inspections.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DravaFen.Tests.Inspections
{
    public class InspectionWizardVMTests
    {
        [Fact]
        public void WizardChecksTheNameAndStartingMakesTheFolderAndAnnouncesIt()
        {
            var wizard = new InspectionWizardVM();
            // The rejected cases: empty, a path separator, a reserved device name, a trailing dot,
            // a colon and a wildcard.
            foreach (var bad in new[] { "", "a/b", "CON", "name.", "a:b", "x?" })
            {
                wizard.InspectionName = bad;
                Assert.False(wizard.IsInspectionNameValid, bad);
            }
            wizard.InspectionName = "Dive 12";
            Assert.True(wizard.IsInspectionNameValid);

            var opened = new List<DirectoryInfo>();
            wizard.InspectionOpening += (_, d) => opened.Add(d);
            // The folder sits under a unique parent that does not exist yet, so Start must create
            // both levels.
            var created = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "insp-" + Guid.NewGuid(), "Dive 12"));
            try
            {
                wizard.Start(created);

                Assert.True(Directory.Exists(created.FullName));
                // After Start the wizard shows loading and moves to slide 8.
                Assert.Equal((true, 8), (wizard.IsLoading, wizard.DataFinishedSlide));
                Assert.Same(created, opened.Single());
                // A null folder is refused with ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => wizard.Start(null));
            }
            finally
            {
                // Deleting the parent removes the unique folder and everything in it.
                created.Parent.Delete(true);
            }
        }
    }
}
