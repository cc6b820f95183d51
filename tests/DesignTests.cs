/*
 * Exercises SendEmailActivity at design time, without sending any mail. The tests cover validation
 * of required properties and the attachment, side effects of the UseSSL and Attachment setters,
 * the true/false converters, the toolbox bitmap and the Attachment editor. InWorkflow builds a
 * parented activity with every required value, so each test changes one thing and expects exactly
 * the error that follows. The last test opens the editor's modal dialog and closes it from a
 * timer, which acts as a cancelled dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Xunit;

namespace JallaRia.AlvaVo.Tests
{
    public class DesignTests
    {
        private static SendEmailActivity InWorkflow()
        {
            // SMTP, From, To and Subject are the four values the required-property theory blanks
            // one at a time.
            var activity = new SendEmailActivity { SMTP = "localhost", From = "a@example.org", To = "b@example.org", Subject = "Hi" };
            new CompositeActivity().Activities.Add(activity);
            return activity;
        }

        private static ValidationError[] Validate(object obj)
        {
            var manager = new ValidationManager();
            // Validators are looked up for SendEmailActivity whatever obj is. This is what lets a
            // CompositeActivity reach that validator and be refused.
            return manager.GetValidators(typeof(SendEmailActivity)).SelectMany(v => v.Validate(manager, obj)).ToArray();
        }

        [Theory]
        [InlineData("SMTP")]
        [InlineData("From")]
        [InlineData("To")]
        [InlineData("Subject")]
        public void RequiredPropertyIsAnErrorUnlessBound(string name)
        {
            var activity = InWorkflow();
            var property = TypeDescriptor.GetProperties(activity)[name];
            // An empty string counts as missing. Assert.Single holds because the other three
            // values are still set.
            property.SetValue(activity, "");
            var error = Assert.Single(Validate(activity));
            Assert.Equal(name, error.PropertyName);
            Assert.Equal(name + " is required", error.ErrorText);

            // The DependencyProperty is read from the public static field named after the property
            // plus "Property". After the binding is set, the empty value is no longer an error.
            var dependencyProperty = (DependencyProperty)typeof(SendEmailActivity).GetField(name + "Property").GetValue(null);
            activity.SetBinding(dependencyProperty, new ActivityBind("Workflow1", "Value"));
            Assert.Empty(Validate(activity));
        }

        [Fact]
        public void ValidatorChecksAttachmentSkipsOrphansAndRefusesOtherObjects()
        {
            var activity = InWorkflow();
            // A fresh GUID under the temp folder names a file that does not exist, and the test
            // expects that to give an Attachment error.
            activity.Attachment = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Equal("Attachment", Assert.Single(Validate(activity)).PropertyName);

            // The test expects a parentless activity to be skipped entirely, even with every
            // required value empty.
            Assert.Empty(Validate(new SendEmailActivity()));
            Assert.Throws<InvalidOperationException>(() => Validate(new CompositeActivity()));
        }

        [Fact]
        public void UseSslSetsPortAndAttachmentDropsDialogName()
        {
            var activity = new SendEmailActivity();
            // The test expects "True" to give port 587 and "yes" to act like false and give 25. A
            // later explicit Port overrides either.
            activity.UseSSL = "True";
            Assert.Equal("587", activity.Port);
            activity.UseSSL = "yes";
            Assert.Equal("25", activity.Port);
            activity.Port = "2525";
            Assert.Equal("2525", activity.Port);

            activity.Attachment = "/tmp/a.txt";
            // "openFileDialog1" is the editor's default FileName, so this models a cancelled
            // dialog and the earlier path is kept.
            activity.Attachment = "openFileDialog1";
            Assert.Equal("/tmp/a.txt", activity.Attachment);
        }

        [Theory]
        [InlineData("UseSSL")]
        [InlineData("UseAsyncSend")]
        [InlineData("IsBodyHTML")]
        public void FlagsOfferNonExclusiveTrueFalseList(string name)
        {
            var converter = TypeDescriptor.GetProperties(typeof(SendEmailActivity))[name].Converter;
            Assert.IsType<RoleNameTypeConverter>(converter);
            Assert.True(converter.GetStandardValuesSupported());
            Assert.False(converter.GetStandardValuesExclusive());
            // The standard values are the booleans true and false, not strings. Because the list
            // is not exclusive, the grid still accepts typed text.
            Assert.Equal(new object[] { true, false }, converter.GetStandardValues().Cast<object>());
        }

        [Fact]
        public void ToolboxBitmapLoads()
        {
            var attribute = (ToolboxBitmapAttribute)TypeDescriptor.GetAttributes(typeof(SendEmailActivity))[typeof(ToolboxBitmapAttribute)];
            Image image = attribute.GetImage(typeof(SendEmailActivity));
            Assert.NotNull(image);
            Assert.Equal(16, image.Width);
        }

        [Fact]
        public void CancelledAttachmentDialogKeepsEarlierPath()
        {
            var activity = new SendEmailActivity { Attachment = "/tmp/a.txt" };
            var property = TypeDescriptor.GetProperties(activity)["Attachment"];
            var editor = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
            Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle());

            var dialogSeen = false;
            // The timer is a Windows Forms timer, so Tick runs on this thread while the modal
            // dialog pumps messages inside EditValue. It polls every 200 ms.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The test depends on the dialog being a Form listed in Application.OpenForms.
                // Closing it without a choice leaves FileName at its default.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (dialog == null)
                    return;
                dialogSeen = true;
                timer.Stop();
                dialog.Close();
            };
            timer.Start();
            // The editor's result goes back through the property setter, as a PropertyGrid would
            // pass it.
            property.SetValue(activity, editor.EditValue(null, null, property.GetValue(activity)));
            timer.Dispose();

            Assert.True(dialogSeen);
            Assert.Equal("/tmp/a.txt", activity.Attachment);
        }
    }
}
