/*
 * Shows a window for checking certificate status: a grid lists each certificate returned by
 * CertificateValidator, a second tab shows a text report, and buttons rescan, copy the report or
 * run a key-access test. A scan fills the grid and the report together and stores each row's
 * X509Certificate2 in the row Tag. The sign test reads the certificate back from that Tag, so it
 * only works on rows produced by a scan. All work runs on the UI thread inside the click handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using sollaVel.Utils;

namespace sollaVel
{
    public class CertificateDiagnosticForm : Form
    {
        private DataGridView gridCertificates;
        private TextBox reportTextBox;
        private Button scanButton;
        private Button signTestButton;
        private Button copyButton;
        private Button exitButton;
        private TabControl tabControl;

        /// <summary>
        /// Builds all controls in code; the window opens at 1200 by 700 pixels, centered on the
        /// screen.
        /// </summary>
        public CertificateDiagnosticForm()
        {
            this.Text = "Certificate Diagnostic Tool";
            this.Size = new System.Drawing.Size(1200, 700);
            this.StartPosition = FormStartPosition.CenterScreen;

            InitializeControls();
        }

        private void InitializeControls()
        {
            // The padded panel hosts the title, the tabs and the button bar, and fills the form.
            var mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            // Title
            var titleLabel = new Label
            {
                Text = "Certificate & Token Status Checker",
                Font = new Font("Arial", 12, FontStyle.Bold),
                Height = 30,
                Dock = DockStyle.Top
            };

            // Button panel
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Padding = new Padding(5),
                FlowDirection = FlowDirection.RightToLeft
            };

            scanButton = new Button { Text = "Scan Certificates", Width = 150 };
            scanButton.Click += ScanButton_Click;
            scanButton.BackColor = Color.Green;
            scanButton.ForeColor = Color.White;

            signTestButton = new Button { Text = "Sign Test Selected", Width = 150 };
            signTestButton.Click += SignTestButton_Click;
            signTestButton.Margin = new Padding(5, 0, 0, 0);

            copyButton = new Button { Text = "Copy Report", Width = 120 };
            copyButton.Click += CopyButton_Click;
            copyButton.Margin = new Padding(5, 0, 0, 0);

            exitButton = new Button { Text = "Exit", Width = 100 };
            exitButton.Click += (s, e) => this.Close();
            exitButton.Margin = new Padding(5, 0, 0, 0);

            // With RightToLeft flow the first control added sits at the right edge, so the bar
            // reads Scan, Sign Test, Copy, Exit from left to right.
            buttonPanel.Controls.Add(exitButton);
            buttonPanel.Controls.Add(copyButton);
            buttonPanel.Controls.Add(signTestButton);
            buttonPanel.Controls.Add(scanButton);

            // TabControl
            tabControl = new TabControl { Dock = DockStyle.Fill };

            // Tab 1: Certificate List
            var certListTab = new TabPage("Certificate List");
            // The grid is display-only: no editing, no user-added or deleted rows, and no row
            // header column.
            gridCertificates = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false
            };

            // Each column name is the key used later to set its width, and the column order must
            // match the argument order of Rows.Add in the scan handler.
            gridCertificates.Columns.Add("Status", "Status");
            gridCertificates.Columns.Add("Store", "Store");
            gridCertificates.Columns.Add("Subject", "Subject");
            gridCertificates.Columns.Add("Thumbprint", "Thumbprint");
            gridCertificates.Columns.Add("HasPrivateKey", "Has Key");
            gridCertificates.Columns.Add("CanAccess", "Access");
            gridCertificates.Columns.Add("ValidFrom", "Valid From");
            gridCertificates.Columns.Add("ValidTo", "Valid To");
            gridCertificates.Columns.Add("Expired", "Expired");
            gridCertificates.Columns.Add("Suggestion", "Suggestion");

            gridCertificates.Columns["Status"].Width = 50;
            gridCertificates.Columns["Store"].Width = 110;
            gridCertificates.Columns["Subject"].Width = 120;
            gridCertificates.Columns["Thumbprint"].Width = 100;
            gridCertificates.Columns["HasPrivateKey"].Width = 60;
            gridCertificates.Columns["CanAccess"].Width = 60;
            gridCertificates.Columns["ValidFrom"].Width = 85;
            gridCertificates.Columns["ValidTo"].Width = 85;
            gridCertificates.Columns["Expired"].Width = 55;
            gridCertificates.Columns["Suggestion"].Width = 350;

            // Enable multi-line rows and text wrapping
            gridCertificates.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Cells wrap and align to the top, so long text such as the Suggestion column can span
            // several lines.
            gridCertificates.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            // RowTemplate only affects rows added later, which here means every row added by a
            // scan.
            gridCertificates.RowTemplate.Height = 60;

            certListTab.Controls.Add(gridCertificates);

            // Tab 2: Detailed Report
            var reportTab = new TabPage("Detailed Report");
            // The report box uses a fixed-width font and no word wrap, so the report's column
            // layout is kept and long lines scroll sideways.
            reportTextBox = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Font = new Font("Courier New", 9),
                ReadOnly = true,
                WordWrap = false
            };

            reportTab.Controls.Add(reportTextBox);

            tabControl.TabPages.Add(certListTab);
            tabControl.TabPages.Add(reportTab);

            // The filled tab control is added first so it is docked last, taking only the space
            // left after the bottom button bar and the top title are placed.
            mainPanel.Controls.Add(tabControl);
            mainPanel.Controls.Add(buttonPanel);
            mainPanel.Controls.Add(titleLabel);

            this.Controls.Add(mainPanel);
        }

        /// <summary>
        /// Runs a full scan: it rebuilds the grid from CertificateValidator's status list, then
        /// loads the separate detailed report into the text box.
        /// </summary>
        private void ScanButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The button is disabled and relabeled, and DoEvents lets the new label paint
                // before the blocking scan call runs on the UI thread.
                scanButton.Enabled = false;
                scanButton.Text = "Scanning...";
                Application.DoEvents();

                var certificates = CertificateValidator.GetAllCertificatesStatus();

                // Update grid
                gridCertificates.Rows.Clear();
                foreach (var cert in certificates)
                {
                    string statusIcon = cert.IsValid ? "✓" : "✗";

                    gridCertificates.Rows.Add(
                        statusIcon,
                        cert.StoreLocation,
                        cert.Subject,
                        cert.Thumbprint,
                        cert.HasPrivateKey ? "Yes" : "No",
                        cert.CanAccessPrivateKey ? "Yes" : "No",
                        cert.ValidFrom.ToString("yyyy-MM-dd"),
                        cert.ValidTo.ToString("yyyy-MM-dd"),
                        cert.IsExpired ? "Yes" : "No",
                        cert.Suggestion
                    );

                    // Store certificate object in Tag
                    int rowIndex = gridCertificates.Rows.Count - 1;
                    // The certificate object is kept on the row so the sign test can reach it
                    // later without scanning again.
                    gridCertificates.Rows[rowIndex].Tag = cert.Certificate;

                    // Color code rows
                    if (cert.IsValid)
                        gridCertificates.Rows[rowIndex].DefaultCellStyle.BackColor = Color.LightGreen;
                    else if (cert.HasPrivateKey && !cert.CanAccessPrivateKey)
                        gridCertificates.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(255, 100, 100); // Red
                    else if (!cert.HasPrivateKey)
                        gridCertificates.Rows[rowIndex].DefaultCellStyle.BackColor = Color.LightYellow;
                    else
                        gridCertificates.Rows[rowIndex].DefaultCellStyle.BackColor = Color.LightCoral;
                }

                // Update report
                string report = CertificateValidator.GetDetailedReport();
                // The report comes from its own validator call and is not built from the rows
                // above.
                reportTextBox.Text = report;

                // Each scan switches back to the list tab, even if the report tab was open.
                tabControl.SelectedIndex = 0; // Show list tab

                scanButton.Text = "Scan Certificates";
                scanButton.Enabled = true;
            }
            catch (Exception ex)
            {
                // On failure the button state is restored here as well, and any rows added before
                // the error stay in the grid.
                MessageBox.Show($"Error during scan: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                scanButton.Text = "Scan Certificates";
                scanButton.Enabled = true;
            }
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty report, for example before the first scan, does nothing and shows no
                // message.
                if (!string.IsNullOrEmpty(reportTextBox.Text))
                {
                    Clipboard.SetText(reportTextBox.Text);
                    MessageBox.Show("Report copied to clipboard!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying to clipboard: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs CertificateValidator's private-key test on one chosen row and shows its result in a
        /// message box.
        /// </summary>
        private void SignTestButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Clicking a cell with row headers hidden selects a cell, not a row, so
                // SelectedRows can be empty while CurrentRow still points at the clicked row.
                if (gridCertificates.SelectedRows.Count == 0 && gridCertificates.CurrentRow == null)
                {
                    MessageBox.Show("Please select a certificate row first.", "Sign Test", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var targetRow = gridCertificates.SelectedRows.Count > 0 ? gridCertificates.SelectedRows[0] : gridCertificates.CurrentRow;

                // The as-cast yields null when the Tag is empty or holds another type, which the
                // check below reports.
                var cert = targetRow.Tag as System.Security.Cryptography.X509Certificates.X509Certificate2;
                if (cert == null)
                {
                    MessageBox.Show("Selected row does not contain certificate data. Please scan again.", "Sign Test", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var testResult = CertificateValidator.TestPrivateKeyAccess(cert);
                // The message starts with SUCCESS or FAILED followed by the test's text, and uses
                // an information or warning icon to match.
                MessageBox.Show(
                    (testResult.Success ? "SUCCESS" : "FAILED") + "\r\n\r\n" + testResult.Message,
                    "Sign Test",
                    MessageBoxButtons.OK,
                    testResult.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during sign test: {ex.Message}", "Sign Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
