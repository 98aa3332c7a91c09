/*
 * Shows a fixed-size modal dialog asking for an 8-character user ID, prefilled with the current
 * value. The typed text is kept in the static id field, and the return value is 1 for an accepted
 * ID, -1 for Cancel and 0 when the window is closed any other way.
 */
using System;
using System.Windows.Forms;


namespace Renmeza.Torridon.ModuleSelector
{
    public abstract partial class ControllerAbstract
    {
        public static class Prompt
        {
            /// <summary>
            /// Shared by all callers and overwritten on every Ok click, even when the length check
            /// then keeps the dialog open.
            /// </summary>
            public static String id;

            public static int ShowDialog(string text, String idStr)
            {
                int retVal = 0;

                Form prompt = new Form();
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.FormBorderStyle = FormBorderStyle.Fixed3D;
                prompt.Width = 280;
                prompt.Height = 200;
                prompt.Text = "User ID";


                Label idLabel = null;
                // idStr must not be null; a non-empty value adds a line saying that ID is not
                // valid.
                if (!idStr.Equals(""))
                {
                    idLabel = new Label() { Left = 55, Top = 10, AutoSize = true, Text = "User Id [" + idStr + "] is Not Valid" };
                }

                Label textLabel = new Label() { Left = 75, Top = 40, AutoSize = true, Text = text};

                
                TextBox inputBox = new TextBox() { Left = 75, Top = 65, Width = 100 };
                inputBox.Text = idStr;
                Button confirmation = new Button() { Text = "Ok", Left = 35, Width = 100, Top = 100 };
                Button cancelation = new Button() { Text = "Cancel", Left = 135, Width = 100, Top = 100 };
                // Ok closes the dialog only when exactly 8 characters were entered. Otherwise it
                // stays open, and retVal is set to 1 only for an accepted ID.
                confirmation.Click += (sender, e) => 
                {
                    id = inputBox.Text;
                    if (id.Length == 8)
                    {
                        retVal = 1;
                        prompt.Close();
                    }
                };
                cancelation.Click += (sender, e) => { retVal = -1;  prompt.Close(); };
                

                prompt.Controls.Add(confirmation);
                prompt.Controls.Add(cancelation);
                if (idLabel != null)
                {
                    prompt.Controls.Add(idLabel);
                }
                prompt.Controls.Add(textLabel);
                prompt.Controls.Add(inputBox);
                prompt.StartPosition = FormStartPosition.CenterParent;

                prompt.ShowDialog();
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here.
                prompt.Dispose();

                return retVal;
            }
        }
    }
}
