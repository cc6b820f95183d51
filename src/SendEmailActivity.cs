/*
 * Sends an email from a Windows Workflow activity whose settings are all stored as string
 * dependency properties and only parsed into booleans and numbers when the activity executes.
 * Execute builds a MailMessage from From, To, CC, Bcc, Subject, Body and an optional file
 * attachment. It then configures an SmtpClient with host, port, SSL flag and credentials, and
 * sends either synchronously or with SendAsync. In the asynchronous case the outcome reaches
 * callers through the SendComplete event rather than through the returned status.
 * SendEmailActivityValidator reports missing required fields at validation time, and
 * RoleNameTypeConverter offers a true/false drop list in the property grid for the string flag
 * properties.
 */
using System;
using System.Net.Mail;
using System.Net.Mime;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Windows.Forms.Design;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Net;

namespace JallaRia.AlvaVo
{
    /// <summary>
    /// The ActivityValidator attribute ties SendEmailActivityValidator to this type, so its
    /// required-field checks run whenever the containing workflow is validated.
    /// </summary>
    [ToolboxBitmap(typeof(SendEmailActivity), "mail.ico")]
    [ActivityValidator(typeof(SendEmailActivityValidator))]
    public class SendEmailActivity : Activity
    {
        /// <summary>
        /// Every property, including the flags and Port, is registered as string so it can be typed
        /// or bound freely. Execute converts them with bool.Parse, Convert.ToBoolean and int.Parse,
        /// so a value those reject is only caught when the activity runs.
        /// </summary>
        public static DependencyProperty ToProperty = DependencyProperty.Register("To", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty FromProperty = DependencyProperty.Register("From", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty CCProperty = DependencyProperty.Register("CC", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty BccProperty = DependencyProperty.Register("Bcc", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty SMTPProperty = DependencyProperty.Register("SMTP", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty SubjectProperty = DependencyProperty.Register("Subject", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty IsBodyHTMLProperty = DependencyProperty.Register("IsBodyHTML", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty UseAsyncSendProperty = DependencyProperty.Register("UseAsyncSend", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty PortProperty = DependencyProperty.Register("Port", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty SMTPUserNameProperty = DependencyProperty.Register("SMTPUserName", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty SMTPPasswordProperty = DependencyProperty.Register("SMTPPassword", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty SMTPDomainProperty = DependencyProperty.Register("SMTPDomain", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty UseSSLProperty = DependencyProperty.Register("UseSSL", typeof(string), typeof(SendEmailActivity));
        public static DependencyProperty AttachmentProperty = DependencyProperty.Register("Attachment", typeof(string), typeof(SendEmailActivity));
        /// <summary>
        /// Scratch target for bool.TryParse in the UseSSL setter; nothing else reads it, and
        /// Execute parses the UseSSL string again.
        /// </summary>
        private bool _useSSL;

        /// <summary>
        /// Relayed from the SmtpClient's SendCompleted event through SendCompletedCallback, so it
        /// fires only for asynchronous sends, since SmtpClient raises SendCompleted only after
        /// SendAsync.
        /// </summary>
        public event SendCompletedEventHandler SendComplete;

        public SendEmailActivity()
        {
            InitializeComponent();
            // Defaults are applied after the name is set, so a new instance starts with SSL off,
            // port 25, a plain-text body and synchronous sending.
            setDefaultValue();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendEmailActivity";
        }

        private void setDefaultValue()
        {
            // UseSSL comes first because its setter rewrites Port; assigning Port afterwards makes
            // the explicit "25" the final value whichever branch the setter took.
            UseSSL = "false";
            Port = "25";
            IsBodyHTML = "False";
            UseAsyncSend = "False";
        }

        internal bool IsDesignMode
        {
            // Exposes the inherited DesignMode flag to other types in this assembly.
            get { return this.DesignMode; }
        }

        [System.ComponentModel.Description("Sbject")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Subject
        {
            get { return ((string)(base.GetValue(SubjectProperty))); }
            set { base.SetValue(SubjectProperty, value); }
        }

        /// <summary>
        /// UseSSL
        /// </summary>
        [System.ComponentModel.DefaultValue("False")]
        [Description("UseSSL")]
        [Category("Email Activity")]
        [TypeConverter(typeof(RoleNameTypeConverter))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string UseSSL
        {
            get
            {
                return ((string)(base.GetValue(UseSSLProperty)));
            }
            set
            {
                // TryParse accepts "true" or "false" in any letter case and leaves _useSSL false
                // for null or any other text, so such values select port 25. Example: "TRUE" gives
                // 587, while "yes" gives 25.
                bool.TryParse(value, out _useSSL);

                // Setting UseSSL replaces whatever Port held, so a custom port must be assigned
                // after UseSSL. Example: Port = "2525" followed by UseSSL = "true" leaves Port at
                // "587".
                if (_useSSL)
                {
                    Port = "587";
                }
                else
                    Port = "25";

                // The raw string is stored unchanged even when it did not parse, and Execute later
                // reads it with bool.Parse.
                base.SetValue(UseSSLProperty, value);
            }
        }

        [Description("SMTP Password")]
        [Category("Email Activity")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string SMTPDomain
        {
            get { return ((string)(base.GetValue(SMTPDomainProperty))); }
            set { base.SetValue(SMTPDomainProperty, value); }
        }

        [Description("SMTP Password")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string SMTPPassword
        {
            get { return ((string)(base.GetValue(SMTPPasswordProperty))); }
            set { base.SetValue(SMTPPasswordProperty, value); }
        }

        [Description("SMTP User Name")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string SMTPUserName
        {
            get { return ((string)(base.GetValue(SMTPUserNameProperty))); }
            set { base.SetValue(SMTPUserNameProperty, value); }
        }

        [DefaultValue("False")]
        [Description("Get or Set the body encoding. The default value is False")]
        [Category("Email Activity")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Port
        {
            get { return ((string)(base.GetValue(PortProperty))); }
            set { base.SetValue(PortProperty, value); }
        }

        [DefaultValue("False")]
		[Description("UseSSL")]
		[Category("Email Activity")]
		[TypeConverter(typeof(RoleNameTypeConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
        public string UseAsyncSend
		{
			get { return ((string)(base.GetValue(UseAsyncSendProperty))); }
			set { base.SetValue(UseAsyncSendProperty, value); }
		}

        [DefaultValue("False")]
        [Description("UseSSL")]
        [Category("Email Activity")]
        [TypeConverter(typeof(RoleNameTypeConverter))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string IsBodyHTML
        {
            get { return ((string)(base.GetValue(IsBodyHTMLProperty))); }
            set { base.SetValue(IsBodyHTMLProperty, value); }
        }

        /// <summary>
        /// Gets or sets the message body
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the message body")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Body
        {
            get { return ((string)(base.GetValue(BodyProperty))); }
            set { base.SetValue(BodyProperty, value); }
        }
		
		/// <summary>
        /// SMTP Server
        /// </summary>
        [System.ComponentModel.Description("SMTP Server")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string SMTP
        {
            get { return ((string)(base.GetValue(SMTPProperty))); }
            set { base.SetValue(SMTPProperty, value); }
        }

        /// <summary>
        /// Gets the address collection that contains the Bcc recipients for this e-mail message
        /// </summary>
        [System.ComponentModel.Description("Gets the address collection that contains the Bcc recipients for this e-mail message")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Bcc
        {
            get { return ((string)(base.GetValue(BccProperty))); }
            set { base.SetValue(BccProperty, value); }
        }

        /// <summary>
        /// Gets the address collection that contains the carbon copy (CC) recipients for this e-mail message
        /// </summary>
        [System.ComponentModel.Description("Gets the address collection that contains the carbon copy (CC) recipients for this e-mail message")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string CC
        {
            get { return ((string)(base.GetValue(CCProperty))); }
            set { base.SetValue(CCProperty, value); }
        }

        /// <summary>
        /// Gets or sets the from address for this e-mail message
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the from address for this e-mail message")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string From
        {
            get { return ((string)(base.GetValue(FromProperty))); }
            set { base.SetValue(FromProperty, value); }
        }

        /// <summary>
        /// Gets the address collection that contains the recipients of this e-mail message
        /// </summary>
        [System.ComponentModel.Description("Gets the address collection that contains the recipients of this e-mail message")]
        [System.ComponentModel.Category("Email Activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string To
        {
            get { return ((string)(base.GetValue(ToProperty))); }
            set { base.SetValue(ToProperty, value); }
        }

        [Description("Attachment")]
        [Category("Email Activity")]
        [Editor(typeof(DriveEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("False")]
        [Browsable(true)]
        public string Attachment
        {
            get { return ((string)(base.GetValue(AttachmentProperty))); }
            set
            {
                // A value equal to the literal "openFileDialog1" is discarded and the previous
                // path is kept; any other string, including null or empty, replaces it.
                if (value != "openFileDialog1")
                    base.SetValue(AttachmentProperty, value);
            }
        }

        /// <summary>
        /// Execute method
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Only failures inside the try block below become the Faulting status. Exceptions from
            // building the message here, from the attachment, or from parsing CC, Bcc or
            // IsBodyHTML propagate out of Execute.
            MailMessage msg = new MailMessage(From, To);
            SmtpClient smtpClient = new SmtpClient(SMTP);
            // Subscribing before any send lets SendComplete listeners see the result of an
            // asynchronous send.
            smtpClient.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);

            // The attachment is used only if the path exists when Execute runs; a missing file is
            // skipped here without any error, while the validator reports it.
            if (!string.IsNullOrEmpty(Attachment) && System.IO.File.Exists(Attachment))
            {
                // Create  the file attachment for this email message.
                Attachment data = new Attachment(Attachment, MediaTypeNames.Application.Octet);
                // Add time stamp information for the file.
                System.Net.Mime.ContentDisposition disposition = data.ContentDisposition;
                // The file's creation, last-write and last-access times are copied into the
                // Content-Disposition fields, so the attachment carries the file's own timestamps.
                disposition.CreationDate = System.IO.File.GetCreationTime(Attachment);
                disposition.ModificationDate = System.IO.File.GetLastWriteTime(Attachment);
                disposition.ReadDate = System.IO.File.GetLastAccessTime(Attachment);
                // Add the file attachment to this email message.
                msg.Attachments.Add(data);
            }

            // The body is plain text unless IsBodyHTML is set. Convert.ToBoolean accepts "True" or
            // "False" in any case and throws FormatException for other text such as "yes".
            msg.IsBodyHtml = false;

            if (!string.IsNullOrEmpty(IsBodyHTML))
            {
                msg.IsBodyHtml = System.Convert.ToBoolean(IsBodyHTML);
            }

            if (!string.IsNullOrEmpty(Bcc))
            {
                string[] arr = Bcc.Split(new char[] { ';' });
                for (int i = 0; i < arr.Length; i++)
                {
                    if (!string.IsNullOrEmpty(arr[i].Trim()))
                    {
                        msg.Bcc.Add(new MailAddress(arr[i].Trim()));
                    }
                }
            }

            if (!string.IsNullOrEmpty(CC))
            {
                // CC uses the same splitting rule as Bcc; To is not split this way and is handed
                // whole to the MailMessage constructor.
                string[] arr = CC.Split(new char[] { ';' });
                for (int i = 0; i < arr.Length; i++)
                {
                    if (!string.IsNullOrEmpty(arr[i].Trim()))
                    {
                        msg.CC.Add(new MailAddress(arr[i].Trim()));
                    }
                }
            }

            msg.Subject = Subject;
            msg.Body = Body;
            ActivityExecutionStatus status;

            try
            {
                // bool.Parse throws for null or unrecognised text, and int.Parse throws for a
                // non-numeric Port; both exceptions land in the catch and become Faulting.
                smtpClient.EnableSsl = bool.Parse(UseSSL);
                smtpClient.Port = int.Parse(Port);
                // Explicit credentials are used only when both user name and password are
                // non-empty; a user name alone falls through to the process's default network
                // credentials. SMTPDomain is passed only when it is set.
                if (!string.IsNullOrEmpty(SMTPUserName) && !string.IsNullOrEmpty(SMTPPassword))
                {
                    smtpClient.UseDefaultCredentials = false;
                    if (!string.IsNullOrEmpty(SMTPDomain))
                    {
                        smtpClient.Credentials = new NetworkCredential(SMTPUserName, SMTPPassword, SMTPDomain);
                    }
                    else
                    {
                        smtpClient.Credentials = new NetworkCredential(SMTPUserName, SMTPPassword);
                    }
                }
                else
                {
                    smtpClient.UseDefaultCredentials = true;
                    smtpClient.Credentials = CredentialCache.DefaultNetworkCredentials;
                }


                // An empty UseAsyncSend means a synchronous send, while a non-empty value that
                // bool.Parse rejects throws and yields Faulting.
                if (!string.IsNullOrEmpty(UseAsyncSend) && bool.Parse(UseAsyncSend))
                {
                    // With SendAsync, the result of the send is reported through SendComplete and
                    // not through the status returned here. The message and the client stay open
                    // until the send has completed, and are disposed after SendComplete is raised.
                    MailMessage sent = msg;
                    // This handler is subscribed after SendCompletedCallback, and multicast
                    // handlers run in subscription order, which is what puts disposal after the
                    // SendComplete listeners.
                    smtpClient.SendCompleted += delegate(object sender, AsyncCompletedEventArgs e) { sent.Dispose(); ((SmtpClient)sender).Dispose(); };
                    smtpClient.SendAsync(msg, null);
                    // Clearing both locals keeps the finally block from disposing objects that
                    // SendAsync is still using; if SendAsync itself throws, they are not yet null
                    // and are disposed there.
                    msg = null;
                    smtpClient = null;
                }
                else
                {
                    smtpClient.Send(msg);

                }

                // Closed is returned as soon as the send has been started, so for SendAsync a
                // later delivery failure never changes this status.
                status = ActivityExecutionStatus.Closed;
            }
            catch (Exception)
            {
                // Any exception from configuration or sending, such as SmtpException from Send,
                // maps to Faulting; the exception object itself is not kept.
                status = ActivityExecutionStatus.Faulting;
            }
            finally
            {
                // On the synchronous path and after any caught exception, both objects are
                // disposed here; on the asynchronous path they are null and are skipped.
                if (msg != null)
                    msg.Dispose();
                if (smtpClient != null)
                    smtpClient.Dispose();
                msg = null;
                smtpClient = null;
            }

            return status;

        }

        private void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            // Copying the delegate to a local keeps a listener that is removed on another thread,
            // between the null check and the call, from causing a NullReferenceException.
            SendCompletedEventHandler handler = SendComplete;
            if (handler != null)
                handler(sender, e);
        }
    }

    /// <summary>
    /// Each required field can be satisfied either by a literal value or by an activity binding,
    /// because a bound value is only known when the workflow runs.
    /// </summary>
    internal class SendEmailActivityValidator : ActivityValidator
    {
        /// <summary>
        /// Validate method
        /// </summary>
        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            // Starts from the base errors so that the framework's own checks are kept and the
            // checks below are appended to them.
            ValidationErrorCollection validationErrors = base.Validate(manager, obj);
            SendEmailActivity sendEmailActivity = obj as SendEmailActivity;

            // The validator is attached only to SendEmailActivity, so any other object here means
            // a setup error, and it is reported by an exception rather than a validation error.
            if (sendEmailActivity == null)
                throw new InvalidOperationException();

           
                // An activity with no parent, such as one validated on its own, gets only the base
                // errors; the field checks below apply once it sits inside a workflow.
                if (sendEmailActivity.Parent == null)
                    return validationErrors;

                // SMTP validation

                if ((string.IsNullOrEmpty(sendEmailActivity.SMTP)) && (sendEmailActivity.GetBinding(SendEmailActivity.SMTPProperty) == null))
                {
                    // Each error uses number 100, is an error rather than a warning (the third
                    // argument is false), and names the property so the designer can point at it.
                    ValidationError error = new ValidationError(string.Format("SMTP is required"), 100, false, "SMTP");
                    validationErrors.Add(error);
                }

                // From validation

                if ((string.IsNullOrEmpty(sendEmailActivity.From)) && (sendEmailActivity.GetBinding(SendEmailActivity.FromProperty) == null))
                {
                    ValidationError error = new ValidationError(string.Format("From is required"), 100, false, "From");
                    validationErrors.Add(error);
                }

                // To validation

                if ((string.IsNullOrEmpty(sendEmailActivity.To)) && (sendEmailActivity.GetBinding(SendEmailActivity.ToProperty) == null))
                {
                    ValidationError error = new ValidationError(string.Format("To is required"), 100, false, "To");
                    validationErrors.Add(error);
                }

                // Subject validation

                if ((string.IsNullOrEmpty(sendEmailActivity.Subject)) && (sendEmailActivity.GetBinding(SendEmailActivity.SubjectProperty) == null))
                {
                    ValidationError error = new ValidationError(string.Format("Subject is required"), 100, false, "Subject");
                    validationErrors.Add(error);
                }


                // The check uses the file system of the machine doing the validation, so a path
                // that exists only on the machine that executes the workflow is still reported.
                if (!string.IsNullOrEmpty(sendEmailActivity.Attachment) && !System.IO.File.Exists(sendEmailActivity.Attachment))
                {
                    ValidationError error = new ValidationError(string.Format("Attachment file doesn't exist"), 100, false, "Attachment");
                    validationErrors.Add(error);
                }
            return validationErrors;
        }
    }

    /// <summary>
    /// Supplies the drop list shown in the property grid for UseSSL, UseAsyncSend and IsBodyHTML.
    /// </summary>
    public class RoleNameTypeConverter : TypeConverter
    {
        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The standard values are booleans even though the properties are strings; their text
            // forms "True" and "False" are accepted by both bool.Parse and Convert.ToBoolean in
            // Execute.
            List<bool> tokens = new List<bool>();
            tokens.Add(true);
            tokens.Add(false);

            return new StandardValuesCollection(tokens);
        }
        /// <summary>
        /// Non-exclusive, so the grid still accepts free text besides the two entries; such text is
        /// only checked when Execute parses it.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // display a drop list  
            return false;
        }
        /// <summary>
        /// Returning true makes the grid call GetStandardValues and show the drop-down list.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // display a drop list  
            return true;
        }
    }
}
