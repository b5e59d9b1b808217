/*
 * Runs CreatePresentationBackgroundProcess on a fed stream and catches what it reports through the
 * global exception handler. On a machine without the files the package needs, exactly one
 * FileNotFoundException naming the missing file must arrive and no package may appear at the
 * target path. Membership in the PlaybackStream collection keeps it from running alongside tests
 * that fail on global exception reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Tests.Model;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    [Collection(nameof(PlaybackStream))]
    public class CreatePresentationTests
    {
        /// <summary>
        /// The package needs the kernel's files and its licence file, which this machine does not
        /// have: the builder names the first missing one and writes no package.
        /// </summary>
        [Fact]
        public void APresentationIsNotBuiltWhenARequiredFileIsMissingAndTheFileIsNamed()
        {
            // A random name in the temp folder cannot exist beforehand, so the final File.Exists
            // check shows the builder wrote nothing.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe");
            var errors = new List<Exception>();
            EventHandler<Exception> collect = (sender, e) => errors.Add(e);
            // Failures come in as handler events rather than thrown exceptions, so the test
            // subscribes and collects them.
            ExceptionHandler.GlobalInstance.ExceptionCaught += collect;
            try
            {
                using (var sessions = new MultiSessionData())
                {
                    var stream = StreamFixture.NewStream(sessions);
                    StreamFixture.Feed(stream);
                    new CreatePresentationBackgroundProcess(new TestMainViewModel(), stream.MwDataProvider, path).Run();
                }
            }
            finally
            {
                // Unsubscribing in finally keeps later tests from feeding this list even when Run
                // throws.
                ExceptionHandler.GlobalInstance.ExceptionCaught -= collect;
            }

            // Single also fails on two reports, so the builder has to stop at the first missing
            // file.
            var missing = Assert.IsType<FileNotFoundException>(Assert.Single(errors));
            Assert.Contains("ActiproSoftware.DataGrid.Contrib.Wpf.dll", missing.Message);
            Assert.False(File.Exists(path));
        }
    }
}
