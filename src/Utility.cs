/*
 * Shows error text to the user in a message box titled with the application's product name.
 */
using System.Windows.Forms;


namespace ShapeRepairToolProject
{
    public class Utility
    {
        public Utility()
        {
        }

        public static void ErrorMessage(string str)
        {
            MessageBox.Show(str, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
