/*
 * Shows whether the application is registered to start with Windows and lets the user switch that
 * registration. The constructor builds the controls, and then LoadStartupStatus queries the static
 * WebSocket helpers to set the label text, colours, button caption and icon. The toggle handler
 * calls the register or unregister helper and then reloads the view, so after a successful change
 * the dialog shows a fresh query and not a cached flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace sollaVel
{
    public class StartupConfigForm : Form
    {
        private Label lblStatus;
        private Label lblDescription;
        private Button btnToggle;
        private Button btnClose;
        private Panel panelMain;
        private PictureBox picStatus;

        public StartupConfigForm()
        {
            // The controls must exist before LoadStartupStatus writes text and images into them.
            InitializeComponent();
            LoadStartupStatus();
        }

        private void InitializeComponent()
        {
            this.panelMain = new Panel();
            this.picStatus = new PictureBox();
            this.lblStatus = new Label();
            this.lblDescription = new Label();
            this.btnToggle = new Button();
            this.btnClose = new Button();
            this.panelMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picStatus)).BeginInit();
            this.SuspendLayout();

            // panelMain
            this.panelMain.BackColor = Color.FromArgb(245, 245, 245);
            this.panelMain.Controls.Add(this.picStatus);
            this.panelMain.Controls.Add(this.lblStatus);
            this.panelMain.Controls.Add(this.lblDescription);
            this.panelMain.Controls.Add(this.btnToggle);
            this.panelMain.Controls.Add(this.btnClose);
            this.panelMain.Dock = DockStyle.Fill;
            this.panelMain.Location = new Point(0, 0);
            this.panelMain.Name = "panelMain";
            this.panelMain.Padding = new Padding(17);
            this.panelMain.Size = new Size(382, 173);
            this.panelMain.TabIndex = 0;

            // picStatus
            this.picStatus.Location = new Point(17, 17);
            this.picStatus.Name = "picStatus";
            this.picStatus.Size = new Size(27, 28);
            this.picStatus.SizeMode = PictureBoxSizeMode.StretchImage;
            this.picStatus.TabIndex = 0;
            this.picStatus.TabStop = false;

            // lblStatus
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.lblStatus.Location = new Point(60, 22);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(169, 21);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Trạng thái khởi động";

            // lblDescription
            this.lblDescription.AutoSize = true;
            this.lblDescription.Font = new Font("Segoe UI", 9F);
            this.lblDescription.ForeColor = Color.Gray;
            this.lblDescription.Location = new Point(61, 67);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new Size(256, 15);
            this.lblDescription.TabIndex = 2;
            this.lblDescription.Text = "Mô tả trạng thái hiện tại và hướng dẫn sử dụng";

            // btnToggle
            this.btnToggle.BackColor = Color.FromArgb(220, 53, 69);
            this.btnToggle.FlatAppearance.BorderSize = 0;
            this.btnToggle.FlatStyle = FlatStyle.Flat;
            this.btnToggle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.btnToggle.ForeColor = Color.White;
            this.btnToggle.Location = new Point(45, 123);
            this.btnToggle.Name = "btnToggle";
            this.btnToggle.Size = new Size(129, 30);
            this.btnToggle.TabIndex = 3;
            this.btnToggle.Text = "Thay đổi trạng thái";
            this.btnToggle.UseVisualStyleBackColor = false;
            this.btnToggle.Click += new EventHandler(this.btnToggle_Click);

            // btnClose
            this.btnClose.BackColor = Color.FromArgb(52, 58, 64);
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Segoe UI", 9F);
            this.btnClose.ForeColor = Color.White;
            this.btnClose.Location = new Point(255, 123);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(86, 30);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = "Đóng";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);

            // StartupConfigForm
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(382, 173);
            this.Controls.Add(this.panelMain);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartupConfigForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Cấu hình khởi động cùng Windows";
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picStatus)).EndInit();
            this.ResumeLayout(false);
        }

        private void LoadStartupStatus()
        {
            if (WebSocket.IsStartupRegistered())
            {
                lblStatus.Text = "Đã đăng ký khởi động cùng Windows";
                lblStatus.ForeColor = Color.Green;
                lblDescription.Text = "Ứng dụng sẽ tự động chạy khi khởi động máy tính.\nBạn có thể hủy đăng ký nếu không muốn.";
                btnToggle.Text = "Hủy đăng ký";
                btnToggle.BackColor = Color.FromArgb(220, 53, 69);
                picStatus.Image = SystemIcons.Information.ToBitmap();
            }
            else
            {
                lblStatus.Text = "Chưa đăng ký khởi động cùng Windows";
                lblStatus.ForeColor = Color.Orange;
                lblDescription.Text = "Ứng dụng sẽ không tự động chạy khi khởi động máy tính.\nBạn có thể đăng ký để tự động chạy.";
                btnToggle.Text = "Đăng ký khởi động";
                btnToggle.BackColor = Color.FromArgb(40, 167, 69);
                picStatus.Image = SystemIcons.Warning.ToBitmap();
            }
        }

        private void btnToggle_Click(object sender, EventArgs e)
        {
            // The state is read again at click time rather than inferred from the button caption,
            // so the action follows the current registration.
            bool isRegistered = WebSocket.IsStartupRegistered();

            try
            {
                if (isRegistered)
                {
                    // Hủy đăng ký
                    WebSocket.UnregisterStartup();
                }
                else
                {
                    // Đăng ký
                    WebSocket.RegisterStartupManually();
                }

                // This is reached only when the helper call did not throw; on an exception the
                // view keeps its previous state and a message box shows the error text.
                LoadStartupStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Có lỗi xảy ra: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
