/*
 * Turns the base controller's callbacks into two events, ExceptionOccured and ProgressChanged, and
 * loads the settings once when built. Every callback wraps its news in an event-args object and
 * hands a closure to Raise. Raise either runs it at once or posts it to the context captured in
 * the constructor. Status changes also carry an AppStatus, which is stored in Logic.AppStatus
 * inside the same closure, just before ProgressChanged fires.
 */
using System;
using System.Threading;
using DalroTo.Common;

namespace Cortado.CloudPrinting
{
	/// <summary>
	/// The controller the program talks to: loads the settings and raises the worker's news as
	/// events on the SynchronizationContext of the thread that created it (directly when none).
	/// </summary>
	public class UIController : Controller
	{
		#region Event Args

		public class ExceptionEventArgs : EventArgs
		{
			public ExceptionEventArgs(Exception value)
			{
				Value = value;
			}

			public Exception Value { get; private set; }
		}

		public class AppStatusChangedEventArgs : EventArgs
		{
		}

		public class PrinterProgressQueueEventArgs : EventArgs
		{
			public PrinterProgressQueueEventArgs(int count, string printer)
			{
				Count = count;
				Printer = printer;
			}

			public int Count { get; private set; }

			public string Printer { get; private set; }
		}

		public class FileWasSentToPrinterEventArgs : EventArgs
		{
			public FileWasSentToPrinterEventArgs(string document, string printer)
			{
				Document = document;
				Printer = printer;
			}

			public string Document { get; private set; }

			public string Printer { get; private set; }
		}

		#endregion

		#region Private Fields

		static BaseLogger logger = new BaseLogger("JalvaNia", "UIController");

		readonly SynchronizationContext context;

		#endregion

		#region Constructors

		public UIController()
		{
			logger.Trace("UIController...");
			// Captured once, so build this object on the thread whose loop should get the events.
			// When that thread has no context, this is null and every handler runs on whichever
			// thread made the callback.
			context = SynchronizationContext.Current;
			MainConfiguration = Configuration.LoadFromFile();
		}

		#endregion

		#region Events

		public event EventHandler<ExceptionEventArgs> ExceptionOccured;

		public event EventHandler ProgressChanged;

		#endregion

		#region Reporting

		protected override void OnStatusChanged(AppStatus status)
		{
			logger.Trace("OnStatusChanged...");
			RaiseProgressChanged(new AppStatusChangedEventArgs(), status);
		}

		protected override void OnException(Exception exception)
		{
			logger.Trace("OnException...");
			var args = new ExceptionEventArgs(exception);
			Raise(() => {
				// Read into a local inside the closure, so a handler removed between the null
				// check and the call cannot cause a null call.
				EventHandler<ExceptionEventArgs> handler = ExceptionOccured;
				if (handler != null)
					handler(this, args);
			});
		}

		protected override void OnPrinterQueue(int count, string printer)
		{
			logger.Trace("OnPrinterQueue...");
			RaiseProgressChanged(new PrinterProgressQueueEventArgs(count, printer));
		}

		protected override void OnFileSentToPrinter(string document, string printer)
		{
			logger.Trace("OnFileSentToPrinter...");
			RaiseProgressChanged(new FileWasSentToPrinterEventArgs(document, printer));
		}

		/// <summary>
		/// Only status changes pass a status; queue and sent-file news leave Logic.AppStatus as it
		/// is.
		/// </summary>
		void RaiseProgressChanged(EventArgs args, AppStatus? status = null)
		{
			logger.Trace("RaiseProgressChanged...");
			Raise(() => {
				// Set on the context's thread with the event: the handlers read Logic.AppStatus and
				// so see this change, not a later one that the worker made in the meantime.
				if (status.HasValue)
					Logic.AppStatus = status.Value;
				EventHandler handler = ProgressChanged;
				if (handler != null)
					handler(this, args);
			});
		}

		void Raise(Action raise)
		{
			logger.Trace("Raise...");
			// Post returns before the handlers run, so a callback never waits on the UI thread.
			if (context == null)
				raise();
			else
				context.Post(state => raise(), null);
		}

		#endregion
	}
}
