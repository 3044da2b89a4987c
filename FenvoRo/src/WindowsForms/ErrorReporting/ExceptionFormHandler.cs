using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace FenvoRo.WindowsForms.ErrorReporting
{
    /// <summary>
    /// The exception handler of the "Notify And Log" policy: shows ExceptionForm with the message
    /// and the full details. Exceptions come from any thread, so the form is shown on the thread
    /// of the application's open form, or on a thread of its own when there is none.
    /// </summary>
    public class ExceptionFormHandler : IExceptionHandler
    {
        public ExceptionFormHandler(NameValueCollection attributes)
        {
        }

        public Exception HandleException(Exception exception, Guid handlingInstanceId)
        {
            MethodInvoker show = delegate { ExceptionForm.Show(exception.Message, exception.ToString()); };
            Form owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (owner != null && owner.IsHandleCreated && owner.InvokeRequired)
            {
                owner.Invoke(show);
            }
            else if (owner != null || Application.MessageLoop)
            {
                show();
            }
            else
            {
                Thread thread = new Thread(() => show());
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }
            return exception;
        }
    }
}
