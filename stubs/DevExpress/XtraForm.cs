// Stand-in for DevExpress.XtraEditors.XtraForm from the commercial DevExpress WinForms control
// library, which is not available here. The forms of this library use only members of
// System.Windows.Forms.Form, so the stand-in is a plain Form.
namespace DevExpress.XtraEditors
{
    public class XtraForm : System.Windows.Forms.Form
    {
    }
}
