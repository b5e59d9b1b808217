/*
 * Reports exceptions raised in the viewer. An aggregate is split so each inner exception is
 * reported on its own. Each report is wrapped with its extended stack trace and the DebugWin lines
 * captured since the previous report, appended to an optional log file, echoed to DebugWin and
 * shown to the user unless testing mode is on. DebugWin output is captured by a handler attached
 * in the static constructor; lines this class writes itself carry a private sender object and are
 * skipped. OpenGL rendering errors with an already seen stack trace are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MeldeRix;
using MeldeRix.Exceptions;
using MeldeRix.Util;
using UBVS.ViewModels.Interfaces;
using UbvsResources;

namespace UBVS.App
{
	/// <summary>
	/// Simple exception handler for Ubvs
	/// Writes exceptions to a debugfile if there is an specific debugpath
	/// Ignores known exceptions that should be fixed in the future
	/// Shows Messageboxes unless the processess is told to kill itself
	/// </summary>
	static class UbvsExceptionHandler
	{
		/// <summary>
		/// Pairs one exception with the DebugWin text captured up to its report; properties are
		/// computed on each read, so ExceptionDetails rebuilds the extended stack trace every time.
		/// </summary>
		class DecoratedException
		{
			readonly Exception caughtException;
			readonly string debugwinLog;

			public DecoratedException(Exception exception, string debugWinLog)
			{
				this.caughtException = exception;
				this.debugwinLog = debugWinLog;
			}

			public string Message
			{
				get { return caughtException.Message; }
			}

			public string ExceptionDetails
			{
				get
				{
					var stringBuilder = new StringBuilder();
					
					stringBuilder.AppendLine("Extended StackTrace: ");
					stringBuilder.AppendLine(ExtendedStackTrace);
					stringBuilder.AppendLine("---");

					// An empty capture leaves out the whole DebugWin section instead of printing
					// an empty header.
					if (debugwinLog.Length > 0)
					{
						stringBuilder.AppendLine("DebugWin Log: ");
						stringBuilder.AppendLine(debugwinLog);
						stringBuilder.AppendLine("---");
					}

					return stringBuilder.ToString();
				}
			}

			public IEnumerable<Exception> AllExceptions
			{
				get { return GetExceptions(caughtException); }
			}

			public string ExtendedStackTrace
			{
				get { return ExceptionUtils.GetExtendedStackTrace(caughtException); }
			}
		}

		/// <summary>
		/// Collects DebugWin lines written since the last report; locking on it keeps appends and
		/// the read-and-clear apart, so no line is lost or read twice.
		/// </summary>
		static readonly StringBuilder debugWinMessageCache = new StringBuilder();
		/// <summary>
		/// Holds stack traces of rendering errors already reported; nothing is ever removed, so
		/// each distinct trace is reported once for the rest of the run.
		/// </summary>
		static readonly HashSet<string> knownRenderingExceptions = new HashSet<string>();
		/// <summary>
		/// Passed as sender when this class writes to DebugWin, so DebugWin_OnWriteLine can
		/// recognise and drop its own output.
		/// </summary>
		static readonly object senderIdentifier = new object();

		static UbvsExceptionHandler()
		{
			DebugWin.OnWriteLine += DebugWin_OnWriteLine;
			TestingModeOn = false;
		}

		public static string ErrorLogPath { get; set; }

		/// Set when ubvs runs in testing mode e.g. UBVS_Win Tester for UVA
		/// Since UVA does not handle message boxes yet they are being blocked
		public static bool TestingModeOn { get; set; }

		public static IWindowService WindowService { get; set; }

		internal static void HandleException(Exception caughtException)
		{
			HandleExceptionInternal(caughtException);
		}

		static DecoratedException CreateDecoratedException(Exception caughtException)
		{
			// The first rendering error with a given trace is recorded and reported; later ones
			// with the same trace return null and are dropped silently.
			if (caughtException is GenericOpenGLException)
			{
				var key = ExceptionUtils.GetExtendedStackTrace(caughtException);
				if (knownRenderingExceptions.Contains(key))
					return null;
				knownRenderingExceptions.Add(key);
			}

			string debugWinLog;
			// Read and clear happen under one lock, so each captured line goes into exactly one
			// report.
			lock (debugWinMessageCache)
			{
				debugWinLog = debugWinMessageCache.ToString();
				debugWinMessageCache.Clear();
			}

			return new DecoratedException(caughtException, debugWinLog);
		}

		static void HandleExceptionInternal(Exception caughtException)
		{
			// Each inner exception is reported separately by recursion, and nested aggregates
			// recurse again; returning true marks it handled so Handle does not rethrow.
			var aggregateException = caughtException as AggregateException;
			if (aggregateException != null)
			{
				aggregateException.Handle(x =>
				{
					HandleExceptionInternal(x);
					return true;
				});
				return;
			}

			var decoratedException = CreateDecoratedException(caughtException);
			if (decoratedException == null)
			{
				return;
			}
			
			// The file and DebugWin record are written before any dialog is shown.
			WriteExceptionToFile(decoratedException);
			WriteExceptionToDebugWin(decoratedException);
			ShowException(decoratedException);
		}

		static void WriteExceptionToDebugWin(DecoratedException decoratedException)
		{
			DebugWin.WriteLine(senderIdentifier, decoratedException.ExtendedStackTrace);
		}


		static void WriteExceptionToFile(DecoratedException decoratedException)
		{
			try
			{
				if (String.IsNullOrEmpty(ErrorLogPath))
				{
					return;
				}

				// FileMode.Append creates a missing file and writes at its end; the writer is
				// disposed after each report.
				using (var debugOutput = new StreamWriter(new FileStream(ErrorLogPath, FileMode.Append)))
				{
					var exceptionDetails = decoratedException.ExceptionDetails;

					var logMessage =
						"Exception occurred at " + DateTime.Now + Environment.NewLine +
						decoratedException.Message + Environment.NewLine +
						"Detailed Message: " + Environment.NewLine +
						exceptionDetails + Environment.NewLine +
						"------------------------------";

					debugOutput.WriteLine(logMessage);
				}
			}
			catch (Exception)
			{
				// ignored, write to file is best effort
			}
		}

		static void ShowException(DecoratedException decoratedException)
		{
			if(TestingModeOn)
			{
				// In headless testing mode there should be no messageboxs etc. shown
				return;
			}

			var errorMessage = new StringBuilder();
			// Simulation errors come first, so without the debug UI, which shows only the first
			// message, a wrapper does not hide one. With it, every exception is listed, separated by
			// a blank line and "- ".
			foreach (var exceptionItem in decoratedException.AllExceptions.OrderBy(x => !(x is SimStreamException)))
			{
				// A separator goes before every item but the first, so items A and B give "A", an
				// empty line, then "- B".
				if (errorMessage.Length != 0)
				{
					errorMessage.AppendLine();
					errorMessage.AppendLine();
					errorMessage.Append("- ");
				}

				string currentErrorMessage = Dialogs.ErrorUnexpected_Message;
				var simStreamException = exceptionItem as SimStreamException;
				if (simStreamException != null)
					currentErrorMessage = GetSimStreamExceptionMessage(simStreamException);

				errorMessage.Append(currentErrorMessage);

				// OrderBy is stable, so without the debug UI the single message is the first
				// simulation error in flattened order, or else the first other exception.
				if (!UbvsIniParams.ShowDebugUi)
				{
					break;
				}
			}

			var caption = Dialogs.ErrorDialogException_Title;
			var message = errorMessage.ToString();
			var details = decoratedException.Message + "\n" + decoratedException.ExceptionDetails;
			// The details text, made of the message, extended trace and DebugWin log, is passed
			// only with the debug UI; a plain MessageBox is used when no WindowService is set.
			if (UbvsIniParams.ShowDebugUi)
			{
				if (WindowService != null)
				{
					WindowService.ShowWarning(message, caption, details);
				}
				else
				{
					MessageBox.Show(message + "\n" + details, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
			else
			{
				if (WindowService != null)
				{
					WindowService.ShowWarning(message, caption, null);
				}
				else
				{
					MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		/// <summary>
		/// Returns the message for the first matching exception type, formatting move, operation,
		/// tolerance, tool or node values into localized templates; types matching none get the
		/// literal fallback.
		/// </summary>
		static String GetSimStreamExceptionMessage(SimStreamException ex)
		{
			if (ex is StockTooThinException) return Dialogs.ErrorStockTooThin_Message;
			var errorOnMoveException = ex as ErrorOnMoveException;
			if (errorOnMoveException != null)
				return String.Format(Dialogs.ErrorInvalidMove_Message, errorOnMoveException.MoveNo, errorOnMoveException.OpNo);
			var errorCutOnMoveException = ex as ErrorCutOnMoveException;
			if (errorCutOnMoveException != null)
				return String.Format(Dialogs.ErrorInvalidCut_Message, errorCutOnMoveException.MoveNo, errorCutOnMoveException.OpNo);
			var toolDiameterTooSmallException = ex as ToolDiameterTooSmallException;
			if (toolDiameterTooSmallException != null)
				return String.Format(Dialogs.ErrorCollisionToleranceGreaterThanToolRadius_Message, toolDiameterTooSmallException.CollTol, toolDiameterTooSmallException.OpNumber);
			if (ex is GenericOpenGLException) return Dialogs.ViewerOpenGlRenderingError_Message;
			if (ex as DestinationNeedsToBeEmptyException != null) return Dialogs.ErrorDestinationNeedsToBeEmpty_Message;
			if(ex as AmbiguosInterpolation != null) return Dialogs.AmbiguosInterpolation_Message;

			var toolDiameterTooSmallChangedValueException = ex as ToolDiameterTooSmallChangedValueException;
			if (toolDiameterTooSmallChangedValueException != null)
				return String.Format(Dialogs.ErrorCollisionToleranceChanged_Message, toolDiameterTooSmallChangedValueException.CollTol, 
					toolDiameterTooSmallChangedValueException.OpNumber, toolDiameterTooSmallChangedValueException.NewCollTol);
			
			var toolDiameterTooBigException = ex as ToolDiameterTooBigException;
			if (toolDiameterTooBigException != null)
				return String.Format(Dialogs.ErrorToolProfileToleranceToBig_Message, toolDiameterTooBigException.ToolName);

			var globalToolDiameterTooSmallChangedValueException = ex as GlobalToolDiameterTooSmallChangedValueException;
			if (globalToolDiameterTooSmallChangedValueException != null)
				return String.Format(Dialogs.ErrorCollisionToleranceChangedGlobalTool_Message, globalToolDiameterTooSmallChangedValueException.CollTol, 
					globalToolDiameterTooSmallChangedValueException.ToolName, globalToolDiameterTooSmallChangedValueException.NewCollTol);

			var nodeNotFoundException = ex as NodeNotFoundException;
			if (nodeNotFoundException != null)
				return String.Format(Dialogs.NodeNotFound_Message, nodeNotFoundException.NodeName);

			return "Strange error!";
		}

		/// <summary>
		/// Walks depth-first with an explicit stack: aggregates are replaced by their inner
		/// exceptions, others are kept, and every InnerException is pushed too. For example, an
		/// InvalidOperationException wrapping an IOException yields both, outer first.
		/// </summary>
		static IEnumerable<Exception> GetExceptions(Exception exceptionToSplit)
		{
			var retVal = new List<Exception>();
			var pendingExceptions = new Stack<Exception>();
			pendingExceptions.Push(exceptionToSplit);

			while (pendingExceptions.Count > 0)
			{
				var currentException = pendingExceptions.Pop();
				var aggregate = currentException as AggregateException;
				if (aggregate != null)
				{
					foreach (var innerException in aggregate.InnerExceptions)
					{
						pendingExceptions.Push(innerException);
					}
				}
				else
				{
					retVal.Add(currentException);
				}

				if (currentException.InnerException != null)
					pendingExceptions.Push(currentException.InnerException);
			}

			return retVal;
		}

		static void DebugWin_OnWriteLine(object sender, string message)
		{
			// Skips the stack traces this class writes itself, so they do not feed into the next
			// report's DebugWin log.
			if (sender == senderIdentifier)
				return;

			lock (debugWinMessageCache)
			{
				debugWinMessageCache.AppendLine(message);
			}
		}
	}
}
