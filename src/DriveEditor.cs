using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

namespace JallaRia.AlvaVo
{
    /// <summary>
    /// Editor of the Attachment property: a file dialog whose chosen path becomes the value. A
    /// cancelled dialog keeps the designer's default FileName "openFileDialog1", which the
    /// Attachment setter drops, so the earlier path stays.
    /// </summary>
    public class DriveEditor : UITypeEditor
    {
        private OpenFileDialog openFileDialog1;

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            openFileDialog1 = new OpenFileDialog();
            openFileDialog1.FileName = "openFileDialog1";
            openFileDialog1.ShowDialog();
            return openFileDialog1.FileName;
        }
    }
}
