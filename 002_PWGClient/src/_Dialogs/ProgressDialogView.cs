/*
 * Holds the bindable state of a progress dialog and runs one asynchronous job for it. StartTask
 * starts Action on the thread pool without waiting. The outcome is then reported through one of
 * OnTaskCanceled, OnTaskException or OnTaskEnded. When CloseOnTaskFinish is set, Dialog is also
 * closed, so Dialog must be assigned before the task starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using DialogHostAvalonia;
using PropertyChanged;
using Tabula.PWG.SARGAME;
#pragma warning disable CS1998

namespace Tabula.PWGClient {
	/// <summary>
	/// The PropertyChanged weaver adds change notification to these auto-properties, so bound
	/// controls update when values such as Message or ProgressValue change.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
	public class ProgressDialogView {
		public ProgressDialog Dialog;

		public MainWindowUI Main => MainWindowUI.Instance;


		public bool ShowLogo { get; set; }
		public string Message { get; set; }
		public bool ShowProgress { get; set; } = true;
		public bool IsProgressIndeterminate { get; set; } = true;
		public int ProgressValue { get; set; }
		public Func<CancellationToken, Task> Action { get; set; }
		public CancellationToken CancellationToken { get; set; }
		public string CancelText { get; set; } = "Cancel";
		public bool ShowCancelButton { get; set; }
		public Action OnCancelButtonClicked { get; set; }
		public bool ShowChoicePanel { get; set; }
		public string Choice1Text { get; set; } = "";
		public string Choice2Text { get; set; } = "";
		public string Choice3Text { get; set; } = "";
		public string Choice4Text { get; set; } = "";
		public bool ShowChoice1Button { get; set; }
		public bool ShowChoice2Button { get; set; }
		public bool ShowChoice3Button { get; set; }
		public bool ShowChoice4Button { get; set; }
		public Action OnTaskEnded { get; set; }
		public Action<Exception> OnTaskException { get; set; }
		public Action OnTaskCanceled { get; set; }
		public bool CloseOnTaskFinish { get; set; }

		public void StartTask(CancellationToken cancel_token = default) {
			// With no job, no callback fires and the dialog stays open.
			if (Action == null) { return; }
			try {
				// This task is not awaited: StartTask returns at once, and the callbacks and
				// Dialog.Close run on a pool thread.
				Task.Run(async () => {
					try {
						await Action(cancel_token==default?default:cancel_token );
					}
					catch (OperationCanceledException) {
						OnTaskCanceled?.Invoke();
						if (CloseOnTaskFinish) { Dialog.Close(null); }
						return;
					}
					catch (Exception e) {
						// Without a handler, the error is logged rather than rethrown, because
						// nothing observes this task.
						if (OnTaskException != null) OnTaskException?.Invoke(e);
						else SARGAME.App.logException("ProgressDialog task 1", e);
						if (CloseOnTaskFinish) { Dialog.Close(null); }
						return;
					}

					OnTaskEnded?.Invoke();
					if (CloseOnTaskFinish) { Dialog.Close(null); }
				});
			}
			catch (Exception e) {
				if (OnTaskException != null) OnTaskException?.Invoke(e);
				else SARGAME.App.logException("ProgressDialog task 2", e);
				if (CloseOnTaskFinish) { Dialog.Close(null); }
			}
		}
	}
}
