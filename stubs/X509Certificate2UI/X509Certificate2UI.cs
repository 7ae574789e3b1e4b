// Stand-in for Windows' certificate picker X509Certificate2UI (System.Security), which Mono does not
// implement. sollaVel compiles it in only when the build is not on Windows; there the framework's own
// dialog stays. Only the member TokenSigning calls.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// Shows the certificates in a modal dialog and returns the one chosen, or an empty
        /// collection on Cancel or close.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            var selected = new X509Certificate2Collection();
            using (var form = new Form())
            {
                var lblMessage = new Label { Text = message, Dock = DockStyle.Top, Height = 30, Padding = new Padding(5) };
                var listCertificates = new ListView
                {
                    View = View.Details,
                    FullRowSelect = true,
                    MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection,
                    HideSelection = false,
                    Dock = DockStyle.Fill
                };
                listCertificates.Columns.Add("Chủ thể", 250);
                listCertificates.Columns.Add("Nhà cung cấp", 200);
                listCertificates.Columns.Add("Hiệu lực đến", 100);
                foreach (X509Certificate2 certificate in certificates)
                {
                    listCertificates.Items.Add(new ListViewItem(new[] {
                        certificate.GetNameInfo(X509NameType.SimpleName, false),
                        certificate.GetNameInfo(X509NameType.SimpleName, true),
                        certificate.NotAfter.ToString("dd/MM/yyyy") }) { Tag = certificate });
                }
                if (listCertificates.Items.Count > 0)
                {
                    listCertificates.Items[0].Selected = true;
                }

                var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90 };
                var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
                var panelButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
                panelButtons.Controls.Add(btnCancel);
                panelButtons.Controls.Add(btnOk);

                form.Text = title;
                form.ClientSize = new Size(570, 300);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.TopMost = true;
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;
                form.Controls.Add(listCertificates);
                form.Controls.Add(panelButtons);
                form.Controls.Add(lblMessage);

                // hwndParent is ignored in this stub; the Windows dialog uses it as its owner
                // window.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in listCertificates.SelectedItems)
                    {
                        selected.Add((X509Certificate2)item.Tag);
                    }
                }
            }
            return selected;
        }
    }
}
