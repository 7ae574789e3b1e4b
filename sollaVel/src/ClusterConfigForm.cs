/*
 * A dialog that lists the signing clusters from ConfigurationHelper in a grid with name and URL
 * columns, and on save writes every grid row back as the whole list. The constructor has to build
 * the controls first, because LoadClusters fills the grid's name and url columns. Nothing is
 * written until the save button is clicked, so closing the dialog without saving keeps none of the
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using sollaVel.Utils;

namespace sollaVel
{
    /// <summary>
    /// Edits the signing clusters of appsettings.json: rows can be added, changed and removed
    /// (Delete key) in the grid; "Lưu" saves them all.
    /// </summary>
    public class ClusterConfigForm : Form
    {
        private Label lblTitle;
        private DataGridView gridClusters;
        private Button btnSave;
        private Button btnClose;
        private Panel panelMain;

        public ClusterConfigForm()
        {
            InitializeComponent();
            LoadClusters();
        }

        private void InitializeComponent()
        {
            this.panelMain = new Panel();
            this.lblTitle = new Label();
            this.gridClusters = new DataGridView();
            this.btnSave = new Button();
            this.btnClose = new Button();
            this.panelMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridClusters)).BeginInit();
            this.SuspendLayout();

            // panelMain
            this.panelMain.BackColor = Color.FromArgb(245, 245, 245);
            this.panelMain.Controls.Add(this.lblTitle);
            this.panelMain.Controls.Add(this.gridClusters);
            this.panelMain.Controls.Add(this.btnSave);
            this.panelMain.Controls.Add(this.btnClose);
            this.panelMain.Dock = DockStyle.Fill;
            this.panelMain.Location = new Point(0, 0);
            this.panelMain.Name = "panelMain";
            this.panelMain.Padding = new Padding(17);
            this.panelMain.Size = new Size(560, 320);
            this.panelMain.TabIndex = 0;

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.lblTitle.Location = new Point(17, 17);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(200, 21);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Danh sách Clusters ký số";

            // gridClusters
            this.gridClusters.AllowUserToAddRows = true;
            this.gridClusters.AllowUserToDeleteRows = true;
            this.gridClusters.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.gridClusters.BackgroundColor = Color.White;
            this.gridClusters.Columns.Add("name", "Tên");
            this.gridClusters.Columns.Add("url", "Địa chỉ URL");
            this.gridClusters.Columns["name"].FillWeight = 25;
            this.gridClusters.Columns["url"].FillWeight = 75;
            this.gridClusters.Location = new Point(17, 50);
            this.gridClusters.Name = "gridClusters";
            this.gridClusters.Size = new Size(526, 210);
            this.gridClusters.TabIndex = 1;

            // btnSave
            this.btnSave.BackColor = Color.FromArgb(40, 167, 69);
            this.btnSave.FlatAppearance.BorderSize = 0;
            this.btnSave.FlatStyle = FlatStyle.Flat;
            this.btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.btnSave.ForeColor = Color.White;
            this.btnSave.Location = new Point(345, 274);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(96, 30);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Lưu";
            this.btnSave.UseVisualStyleBackColor = false;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);

            // btnClose
            this.btnClose.BackColor = Color.FromArgb(52, 58, 64);
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Segoe UI", 9F);
            this.btnClose.ForeColor = Color.White;
            this.btnClose.Location = new Point(457, 274);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(86, 30);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Đóng";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);

            // ClusterConfigForm
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(560, 320);
            this.Controls.Add(this.panelMain);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ClusterConfigForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Cấu hình Clusters ký số";
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridClusters)).EndInit();
            this.ResumeLayout(false);
        }

        private void LoadClusters()
        {
            gridClusters.Rows.Clear();
            foreach (var cluster in ConfigurationHelper.GetClusters())
            {
                gridClusters.Rows.Add(cluster.name, cluster.url);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            var clusters = new List<ClusterConfig>();
            foreach (DataGridViewRow row in gridClusters.Rows)
            {
                // The blank row for typing a new entry is skipped, so it never becomes an empty
                // cluster. Other rows whose cells are empty are still saved, with empty strings.
                if (row.IsNewRow)
                {
                    continue;
                }
                clusters.Add(new ClusterConfig
                {
                    name = row.Cells["name"].Value?.ToString() ?? "",
                    url = row.Cells["url"].Value?.ToString() ?? ""
                });
            }

            ConfigurationHelper.SetClusters(clusters);
            MessageBox.Show("Đã lưu cấu hình Clusters ký số!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
