/*
 * Runs a given form on its own UI thread with its own message loop, and lets other threads close
 * the form or add a status label to it. ShowForm must run first. The other public calls then
 * marshal their work onto that thread through Invoke, which blocks the caller until the work
 * finishes.
 */
using System.Windows.Forms;
using System.Threading;
using System.Drawing;

namespace Device
{
	class MessageThread
	{
		private Form theForm = null;
		private Label label1 = null;
		private Font font = null;
		private static Thread thread = null;

		public MessageThread(Form form)
		{
			theForm = form;
		}

		public void ShowForm()
		{
			thread = new Thread(new ParameterizedThreadStart(MessageLoop));
			// The new thread gets the caller's UI culture, so resources loaded while the form runs
			// match the caller's language.
			thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
			thread.Start((object)theForm);
		}

		public void CloseForm()
		{
			if (theForm != null && !theForm.IsDisposed)
			{
				// Invoke runs the close on the form's own thread, which is the only thread where
				// its controls may be touched.
				theForm.Invoke(new CloseFormEventHandler(OnInvokeCloseForm));
			}
		}

		private void OnInvokeCloseForm()
		{
			theForm.Close();
		}

		private delegate void CloseFormEventHandler();

		private void MessageLoop(object formParam)
		{
			theForm = formParam as Form;

			if (theForm != null)
			{
				Application.Run(theForm);
			}
		}

		public void CreateSpiroProLiveLabel()
		{
			if (theForm != null && !theForm.IsDisposed)
			{
				theForm.Invoke(new CreateSPLabelEventHandler(OnInvokeSPCreateLabel));
			}
		}

		private void OnInvokeSPCreateLabel()
		{
			this.label1 = new Label();
			this.font = new Font("MS Sans Serif", 10);
			this.label1.Font = this.font;
			this.label1.Location = new Point(29, 75);
			this.label1.Size = new Size(220, 58);
			this.label1.AutoSize = false;

			if (LanguageText.textSource != null)
			{
				this.label1.Text = LanguageInterface.GetString("Device_SPDoNotBreathe", LanguageText.textSource);
			}
			else
			{
				this.label1.Text = "Please hold the SpiroPro still and do not breathe into the mouthpiece yet";
			}

			this.label1.TextAlign = ContentAlignment.TopLeft;
			theForm.Controls.Add(this.label1);
		}

		private delegate void CreateSPLabelEventHandler();
	}

}
