/*
 * Copies command-line arguments of the form Name=value into a SendEmailActivity through
 * TypeDescriptor, so each value reaches the property setter as a raw string. If the first argument
 * is "design", it then opens a form with a PropertyGrid and a one-item toolbox instead of running.
 * Otherwise it parents the activity, runs every validator found on its type, and executes it. For
 * an asynchronous send it also waits for SendComplete. Exit code 1 means an unknown property, any
 * validation error, an exception, or a status other than Closed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using JallaRia.AlvaVo;

namespace SendEmailExample
{
    /// <summary>
    /// Does the host's part: sets the activity's properties by name, then either validates and runs it
    /// in a workflow, or ("design") shows it as the workflow designer would.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the designer path, including the
        /// modal file dialog opened by the Attachment editor.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // "design" counts only as the first argument; elsewhere it has no '=' and is rejected
            // as an unknown property.
            bool design = args.Length > 0 && args[0] == "design";
            var activity = new SendEmailActivity();
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(activity);
            foreach (string arg in args.Skip(design ? 1 : 0))
            {
                int equals = arg.IndexOf('=');
                // equals > 0 rejects "=x" and bare words, which have no name. Only the first '='
                // splits, so "Subject=a=b" sets Subject to "a=b".
                PropertyDescriptor property = equals > 0 ? properties[arg.Substring(0, equals)] : null;
                if (property == null)
                {
                    Console.WriteLine("Unknown property: " + arg);
                    return 1;
                }
                // No conversion is applied; the string goes straight to the setter.
                property.SetValue(activity, arg.Substring(equals + 1));
            }

            if (design)
            {
                ShowDesigner(activity);
                return 0;
            }

            // Adding the activity to a CompositeActivity sets its Parent. DesignTests shows the
            // validator reports nothing for a parentless activity, so without this step a missing
            // SMTP would pass unnoticed.
            new CompositeActivity().Activities.Add(activity);
            var manager = new ValidationManager();
            // IsWarning is not checked, so a warning stops the run as well.
            var errors = manager.GetValidators(activity.GetType()).SelectMany(v => v.Validate(manager, activity)).ToList();
            foreach (ValidationError error in errors)
                Console.WriteLine(error.PropertyName + ": " + error.ErrorText);
            if (errors.Count > 0)
                return 1;

            bool useAsyncSend;
            // A failed parse leaves false, so "yes" or an empty value means a synchronous send.
            bool.TryParse(activity.UseAsyncSend, out useAsyncSend);
            var completed = new ManualResetEventSlim();
            if (useAsyncSend)
            {
                // The handler is attached before execution so a completion raised during or soon
                // after Execute is not missed.
                activity.SendComplete += (sender, e) =>
                {
                    Console.WriteLine(e.Error == null ? "SendComplete: the mail went out" : "SendComplete: " + e.Error.Message);
                    completed.Set();
                };
            }

            try
            {
                // An exception escaping Execute is reported as termination with exit code 1.
                new ActivityExecutionContext().ExecuteActivity(activity);
            }
            catch (Exception e)
            {
                Console.WriteLine("Terminated: " + e.Message);
                return 1;
            }

            Console.WriteLine(activity.ExecutionStatus);
            // A Faulting status, which SendTests expects for a failed send, returns here before
            // any wait on SendComplete.
            if (activity.ExecutionStatus != ActivityExecutionStatus.Closed)
                return 1;
            if (useAsyncSend)
                completed.Wait();
            return 0;
        }

        private static void ShowDesigner(SendEmailActivity activity)
        {
            var bitmap = (ToolboxBitmapAttribute)TypeDescriptor.GetAttributes(activity)[typeof(ToolboxBitmapAttribute)];
            var toolbox = new ListView { View = View.List, Dock = DockStyle.Left, Width = 170, SmallImageList = new ImageList() };
            // The image is added at index 0, which the toolbox item below refers to.
            toolbox.SmallImageList.Images.Add(bitmap.GetImage(activity));
            toolbox.Items.Add("SendEmailActivity", 0);
            var form = new Form { Text = "SendEmailActivity designer", Width = 640, Height = 560 };
            // The Fill control is added before the Left-docked toolbox. Docking lays out the
            // last-added control first, so the toolbox takes its strip and the grid fills the
            // rest.
            form.Controls.Add(new PropertyGrid { SelectedObject = activity, Dock = DockStyle.Fill });
            form.Controls.Add(toolbox);
            Application.Run(form);
        }
    }
}
