using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    /// <summary>
    /// Drives the dialogs as a user would: a WinForms timer on the test's thread takes the steps
    /// one after another while the dialog's modal loop runs. A step returns false until the form
    /// it needs is ready, and posts its clicks so that a dialog opened by a click does not block the timer.
    /// </summary>
    static class DialogDriver
    {
        public static T Run<T>(Func<T> launch, params Func<bool>[] steps)
        {
            int step = 0;
            Exception failure = null;
            DateTime deadline = DateTime.Now.AddSeconds(30);
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                if (DateTime.Now > deadline)
                {
                    timer.Stop();
                    foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToArray())
                    {
                        form.Close();
                    }
                }
                else
                {
                    try
                    {
                        if (step < steps.Length && steps[step]())
                        {
                            step++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        deadline = DateTime.Now;
                    }
                }
            };
            timer.Start();
            try
            {
                T result = launch();
                Assert.Null(failure);
                Assert.True(step == steps.Length, "stopped before step " + step);
                return result;
            }
            finally
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// The topmost open form of that type, or null.
        /// </summary>
        public static T Top<T>() where T : Form
        {
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault();
            return top as T;
        }

        /// <summary>
        /// The message box on top, when it shows the caption of that resource.
        /// </summary>
        public static Form MessageBox(string captionResourceName)
        {
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault();
            return top != null && top.GetType().Name == "MessageBoxForm" && top.Text == API.GetResourceString(captionResourceName) ? top : null;
        }

        public static T Field<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static void Click(Form form, string buttonName)
        {
            Button button = Field<Button>(form, buttonName);
            form.BeginInvoke(new MethodInvoker(button.PerformClick));
        }

        public static void Answer(Form messageBox, DialogResult answer)
        {
            Button button = messageBox.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == answer.ToString());
            messageBox.BeginInvoke(new MethodInvoker(button.PerformClick));
        }
    }
}
