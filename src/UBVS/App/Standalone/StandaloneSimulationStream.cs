/*
 * Wraps a simulation stream handed to the proxy base and overrides two calls: progress reports are
 * discarded, and session start first replaces the path information with the given XML settings
 * path and sample file.
 */
using System.IO;
using MeldeRix;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using UBVS.Model;
using UBVS.Model.SimStreamData;

namespace UBVS.App.Standalone
{
	class StandaloneSimulationStream : SimulationStreamProxy
	{
		readonly string xmlPath;
		readonly string sampleName;

		public StandaloneSimulationStream(ISimulationStream proxy, string xmlPath, string sampleName)
			: base(proxy)
		{
			this.xmlPath = xmlPath;
			this.sampleName = sampleName;
		}

		public override void SetProgressInfo(ProgressInfo progressInfo) { }

		/// <summary>
		/// startupInfo must be a WelrivikStartupInfo or the cast throws; the sample path is kept
		/// whole and also cut to its bare file name before the call is forwarded.
		/// </summary>
		public override void StartSession(Unit units, UbvsStartupInfo startupInfo)
		{
			((WelrivikStartupInfo)startupInfo).PathInfo = new WelrivikPathInfo
			{
				DorririaInstallDirectory = ".",
				PathToXmlSettings = xmlPath,
				CreateXmlFile = false,
				SampleFileName = Path.GetFileNameWithoutExtension(sampleName),
				SampleFileNamePath = sampleName
			};
			base.StartSession(units, startupInfo);
		}

	}
}
