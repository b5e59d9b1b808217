/*
 * Writes the data provider's API log, Deflate-compressed, into a randomly named temporary file
 * while reporting progress, then copies that file over the chosen destination. If the run is
 * interrupted, the destination is left untouched.
 */
using System;
using System.IO;
using System.IO.Compression;
using MeldeRix;
using MeldeRix.Util;
using UbvsResources;

namespace UBVS.ViewModels
{
    internal class ExportSupportDataBackgroundProcess : RunnableBackgroundProcess
    {
        private readonly DataProvider dataProvider;
        private readonly string filePath;

        public ExportSupportDataBackgroundProcess(IMainViewModel mainViewModel, DataProvider dataProvider, string filePath)
          : base(mainViewModel, MainWindowXaml.BottomBarExportSupportDataBackgroundProcess_Description)
        {
            this.dataProvider = dataProvider;
            this.filePath = filePath;
        }

        public override void Run()
        {
            using (TempFileRegister temp = new TempFileRegister())
            {
                var supportFilePath =
                    TempFileRegister.GetRandomTempFileName(".apilog");
                using (Stream dataFile = new DeflateStream(File.Open(supportFilePath, FileMode.Create),
                           CompressionMode.Compress)) {
                    // The file is registered right after it is created, so the register owned by
                    // the outer using block already holds it if writing throws.
                    temp.RegisterFile(supportFilePath);
                    var dataWriter = new MeldeRix.Streaming.ApiLogWriter(dataFile);
                    dataProvider.ApiLog.Process(dataWriter, progress =>
                    {
                        // Progress is a percentage, and the cast truncates: a fraction of 0.425
                        // becomes 42.
                        Progress = (int)(100f * progress);
                        return !IsInterrupted;
                    });
                }
                if (IsInterrupted)
                    return;
                // The copy runs after the Deflate stream is disposed, so the compressed data is
                // flushed and the file is closed first. An existing destination is overwritten.
                File.Copy(supportFilePath, filePath, true);
            }
        }
    }
}
