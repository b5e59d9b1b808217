/*
 * Implements the host event listener for standalone runs, where no host application is present.
 * Every callback has an empty body, so any event the viewer raises through this listener is
 * dropped. The only value it supplies is the user directory.
 */
using System.Collections.Generic;
using MeldeRix;

namespace UBVS.App.Standalone
{
	public class StandaloneListener : IWelrivikUbvsEventListener
	{
		public void FireOnClose()
		{
		}

		public void FireOnDumpFinished()
		{

		}

		public void FireOnEndOfProcessing()
		{
		}

		public void FireOnOpen()
		{
		}

		/// <summary>
		/// Returns the process working directory at the moment of the call, so any path built from
		/// it depends on where the process was started.
		/// </summary>
		public string GetWelrivikUserDirectory()
		{
			return System.Environment.CurrentDirectory;
		}

		public void LogInfo(string msgError)
		{
		}

		public void PrintScreenshot(PrintPreviewInfo previewInfo, IPrintHandler printHandler)
		{

		}

		public void SaveTool(ICollection<Geometry3dView> lineSegments, Meshf toolMesh)
		{

		}

		public void SaveToolpath(ICollection<Geometry3dView> lineSegments)
		{
		}

		public void CallHelp()
		{

		}

		public void SetUBVSStoredData(string sampleFileNamePath, float collisionTol)
		{
		}

		public void SetUpdateViewFromWelrivikCallback(ISyncViewHandler syncViewHandler)
		{

		}

		public void SignalEvent(string categoryName, string eventName)
		{
			
		}

		public void UpdateViewToWelrivik(Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth)
		{
			
		}

		public void UpdateLastViewUsed(Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth)
		{

		}

		public void UpdateCodeExpertIOFInputView()
		{

		}
	}
}
