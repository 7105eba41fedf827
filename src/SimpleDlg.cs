/*
 * Shows a one-line text box or a pick list in a modal form whose label, field and OK/Cancel
 * buttons are placed in code, with each size and position passed through ScreenExtensions.gx. Both
 * public methods build their field and pass it to ShowDialog with a field height, and they copy
 * the field's value into their ref argument only on OK. ShowDialog sizes the form around the field
 * and shows it through the AutoCAD application.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;


namespace DorleNo
{
    /// <summary>
    /// Small modal dialogs built in code, sized through ScreenExtensions.gx so they follow the
    /// screen's DPI.
    /// </summary>
    public static class SimpleDlg
    {
        public static DialogResult ShowInputBoxDialog(string title, string prompt, ref string input)
        {
            var textBox = new TextBox();
            textBox.Text = input;

            var result = ShowDialog(title, prompt, textBox, ScreenExtensions.gx(20));
            // Any close but OK leaves input as it was.
            if (result == DialogResult.OK)
                input = textBox.Text;
            return result;
        }

        public static DialogResult ShowSelectOptionDialog(string title, string prompt, List<string> options, ref string selected)
        {
            var listBox = new ListBox();
            listBox.Items.AddRange(options.ToArray());
            // options must hold at least one item, since setting SelectedIndex to 0 on an empty
            // list box throws ArgumentOutOfRangeException.
            listBox.SelectedIndex = 0;

            var result = ShowDialog(title, prompt, listBox, ScreenExtensions.gx(150));
            if (result == DialogResult.OK)
                selected = (string)listBox.SelectedItem;
            return result;
        }

        static DialogResult ShowDialog(string title, string prompt, Control field, int fieldHeight)
        {
            using (Form form = new Form())
            {
                Label label = new Label();
                Button btnOK = new Button();
                Button btnCancel = new Button();

                label.Text = prompt;
                label.Location = new Point(ScreenExtensions.gx(12), ScreenExtensions.gx(12));
                label.Size = new Size(ScreenExtensions.gx(376), ScreenExtensions.gx(20));

                field.Location = new Point(ScreenExtensions.gx(12), ScreenExtensions.gx(36));
                field.Size = new Size(ScreenExtensions.gx(376), fieldHeight);

                // gx(48) is the field's top, gx(36), plus a gx(12) gap, so the buttons keep that
                // gap below the field whatever fieldHeight is.
                int top = ScreenExtensions.gx(48) + fieldHeight;
                btnOK.Text = "OK";
                btnOK.DialogResult = DialogResult.OK;
                btnOK.Location = new Point(ScreenExtensions.gx(232), top);
                btnOK.Size = new Size(ScreenExtensions.gx(75), ScreenExtensions.gx(25));

                btnCancel.Text = "Cancel";
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.Location = new Point(ScreenExtensions.gx(313), top);
                btnCancel.Size = new Size(ScreenExtensions.gx(75), ScreenExtensions.gx(25));

                form.Text = title;
                // gx(37) covers the gx(25) button height plus a gx(12) bottom margin under the
                // buttons.
                form.ClientSize = new Size(ScreenExtensions.gx(400), top + ScreenExtensions.gx(37));
                form.Controls.AddRange(new Control[] { label, field, btnOK, btnCancel });
                // Enter clicks OK and Esc clicks Cancel. Each button's DialogResult closes the
                // modal form with that result, and closing the form from its title bar gives
                // Cancel.
                form.AcceptButton = btnOK;
                form.CancelButton = btnCancel;

                return Application.ShowModalDialog(null, form, false);
            }
        }
    }
}
