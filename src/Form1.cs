/*
 * A small always-on-top progress window; InfoText pumps pending messages so new text paints during
 * blocking work.
 */
using System.Windows.Forms;

namespace Melvato.Metwin
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        public void InfoText(string info)
        {
            label1.Text = info;
            Application.DoEvents();
        }
    }
}
