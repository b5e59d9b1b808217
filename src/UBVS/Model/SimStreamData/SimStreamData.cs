/*
 * Serializable data passed with the simulation stream and at startup: a cutter compensation enum,
 * subclasses of the streaming model's move, operation, progress and tool info, path settings and
 * startup info. Each class overrides ToString to give a one-line summary for logs, where an empty
 * string prints as N/A and a non-empty one is quoted. Tool identity here rests on the slot number
 * rather than the base tool number. Operation info keeps a dictionary of per-stream operation
 * details keyed by int.
 */
namespace UBVS.Model.SimStreamData
{
	using System;

	[Serializable]
	public enum WelrivikCutterCompensationType
	{
		/// <summary>
		/// Without explicit values the members number 0 to 6 in declaration order, so reordering
		/// them changes the stored and compared numbers.
		/// </summary>
		CC_TYPE_OFF,
		CC_TYPE_CONTROL,
		CC_TYPE_COMPUTER,
		CC_TYPE_WEAR,
		CC_TYPE_REVERSE_WEAR,
		CC_TYPE_BOTH,
		CC_TYPE_REVERSE_BOTH
	}

	[Serializable]
	public class WelrivikMoveInfo : MeldeRix.Streaming.Model.MoveInfo
	{
		public string moveLabel = "";

		/// <summary>
		/// Printed as the compensation amount in ToString; the direction comes from the base ccDir.
		/// </summary>
		public int cutterComp;

		public WelrivikCutterCompensationType ccType;

		public bool coolant;

		public int gCode;

		public double spindleSpeed;

		public MeldeRix.Vectord toolplaneCoordinates = new MeldeRix.Vectord();

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			// For example ccType CC_TYPE_OFF with cutterComp 0 gives
			// "CutterCompensation:[type:CC_TYPE_OFF direction:<ccDir> amount:0] MoveType:<type>".
			stringBuilder.AppendFormat("CutterCompensation:[type:{0} direction:{1} amount:{2}] MoveType:{3}", ccType, base.ccDir, cutterComp, base.type);
			return stringBuilder.ToString();
		}
	}

	[Serializable]
	public class WelrivikOperationInfo : MeldeRix.Streaming.Model.OperationInfo
	{
		public string OperationName = "";

		/// <summary>
		/// Left null until assigned; ToString does not read it.
		/// </summary>
		public System.Collections.Generic.Dictionary<int, StreamWelrivikOperationInfo> StreamsInfos;

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			// OperationNo 5 with an empty name gives "ID:5 Name:N/A", and with name Rough gives
			// ID:5 Name:"Rough"; a null name throws.
			stringBuilder.AppendFormat("ID:{0} Name:{1}", base.OperationNo, (OperationName.Length > 0) ? ("\"" + OperationName + "\"") : "N/A");
			return stringBuilder.ToString();
		}
	}

	[Serializable]
	public class WelrivikPathInfo
	{
		/// <summary>
		/// The "." defaults resolve against the process working directory, and the dump paths use a
		/// Windows separator.
		/// </summary>
		public string PathToXmlSettings = ".";

		public string DorririaInstallDirectory = ".";

		public string PathToSimulationDumpFile = ".\\simDump.txt";

		public string PathToCutResultsDumpFile = ".\\cutDump.txt";

		public string SampleFileName = "";

		public string SampleFileNamePath = "";

		public bool CreateXmlFile;

		/// <summary>
		/// Being static, this name is shared by all instances and is not part of a serialized
		/// object.
		/// </summary>
		public static readonly string XmlSettingsFileName = "MastercamSimulatorDefaults.xml";

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.AppendFormat("Sample:{0}", SampleFileName);
			return stringBuilder.ToString();
		}
	}

	[Serializable]
	public class WelrivikProgressInfo : MeldeRix.Streaming.Model.ProgressInfo
	{
		public long WelrivikListenerScopeTime;

		public long NativeCHookScopeTime;

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.AppendFormat("WelrivikListenerScopeTime={0} NativeCHookScopeTime={1}", WelrivikListenerScopeTime, NativeCHookScopeTime);
			return stringBuilder.ToString();
		}
	}

	[Serializable]
	public class WelrivikStartupInfo : MeldeRix.UbvsStartupInfo
	{
		public string WelrivikUserDirectory = ".";

		/// <summary>
		/// Has no default, and ToString calls PathInfo.ToString(), so it must be set before
		/// ToString is used.
		/// </summary>
		public WelrivikPathInfo PathInfo;

		public bool IsSolidWorks;

		public string RegisteredUser = "";

		public string RegisteredCompany = "";

		public string SerialNumber = "";

		public string SimTypeName = "";

		public string MaintenanceExpires = "";

		public string BuildVersion = "";

		public string BuildDate = "";

		public string LegalCopyright = "";

		public MeldeRix.EpeInfo epeInfo = new MeldeRix.EpeInfo();

		public WelrivikKeyBindings KeyBindings;

		public WelrivikMouseBindings MouseMoveBindings;

		public MeldeRix.Vectord MotionControllerRotPoint = new MeldeRix.Vectord();

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			// With BuildVersion 2.1 and every other string empty, the first part reads
			// Version:["2.1" - N/A] and each user field shows N/A.
			stringBuilder.AppendFormat("Version:[{0} - {1}], User:[{2} Company:{3} SN:{4}] Pathinfo:[{5}] RotationPoint:{6}", (BuildVersion.Length > 0) ? ("\"" + BuildVersion + "\"") : "N/A", (BuildDate.Length > 0) ? ("\"" + BuildDate + "\"") : "N/A", (RegisteredUser.Length > 0) ? ("\"" + RegisteredUser + "\"") : "N/A", (RegisteredCompany.Length > 0) ? ("\"" + RegisteredCompany + "\"") : "N/A", (SerialNumber.Length > 0) ? ("\"" + SerialNumber + "\"") : "N/A", PathInfo.ToString(), MotionControllerRotPoint);
			return stringBuilder.ToString();
		}
	}

	[Serializable]
	public class WelrivikToolInfo : MeldeRix.Streaming.Model.ToolInfo
	{
		public string ToolName = "";

		public int ToolSlotNo;

		public override bool IsTheSameTool(MeldeRix.Streaming.Model.ToolInfo t1)
		{
			// A tool of any other type never matches, even one with an equal base identity.
			if (!(t1 is WelrivikToolInfo))
			{
				return false;
			}
			WelrivikToolInfo welrivikToolInfo = (WelrivikToolInfo)t1;
			// Both the slot number and the base comparison must agree.
			return ToolSlotNo == welrivikToolInfo.ToolSlotNo && base.IsTheSameTool(t1);
		}

		public override bool HasNumber(int newToolNumber)
		{
			// Checks the slot, not the base ToolNumber that ToString prints; with ToolNumber 3 and
			// slot 12, HasNumber(12) is true and HasNumber(3) is false.
			return ToolSlotNo == newToolNumber;
		}

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.AppendFormat("ID={0} Name={1}", base.ToolNumber, (ToolName.Length > 0) ? ("\"" + ToolName + "\"") : "N/A");
			return stringBuilder.ToString();
		}
	}

	[Serializable]
	public class StreamWelrivikOperationInfo
	{
		public long WelrivikOpNr;

		public string WelrivikOpType;

		public string WelrivikOpComment;

		public string MwOpType;

		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			// WelrivikOpType, WelrivikOpComment and MwOpType have no default, so a null field throws here;
			// each must be set, if only to empty.
			stringBuilder.AppendFormat(" Welrivik Operation Nr:{0} Welrivik Operation Type:{1} Welrivik Operation Comment:{2} MW Operation Type:{3} MW Operation Stream:{4}", WelrivikOpNr, (WelrivikOpType.Length > 0) ? ("\"" + WelrivikOpType + "\"") : "N/A", (WelrivikOpComment.Length > 0) ? ("\"" + WelrivikOpComment + "\"") : "N/A", (MwOpType.Length > 0) ? ("\"" + MwOpType + "\"") : "N/A", null);
			return stringBuilder.ToString();
		}
	}
}
