// Stands in for the QLicense library (not served here), written for this project.
using System.Windows.Forms;

namespace QLicense.Windows.Controls
{
    /// <summary>
    /// Licence information panel; only the two format settings the forms set.
    /// </summary>
    public class LicenseInfoControl : UserControl
    {
        public string DateFormat { get; set; }
        public string DateTimeFormat { get; set; }
    }
}
