using System.Windows.Forms;

namespace TelneDor.OPC.PLCServiceTray
{
    partial class FormManageCerts
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormManageCerts));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnReject = new System.Windows.Forms.Button();
            this.btnTrust = new System.Windows.Forms.Button();
            this.tbCertificateDetails = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.gvTrustedCerts = new System.Windows.Forms.DataGridView();
            this.gvRejectedCerts = new System.Windows.Forms.DataGridView();
            this.nameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.thumbprintDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.expirationDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.certificateDisplayInfoBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.nameDataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.thumbprintDataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.expirationDataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.gvTrustedCerts)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvRejectedCerts)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.certificateDisplayInfoBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Trusted Certificates";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 137);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(105, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Rejected Certificates";
            // 
            // btnReject
            // 
            this.btnReject.Location = new System.Drawing.Point(596, 504);
            this.btnReject.Name = "btnReject";
            this.btnReject.Size = new System.Drawing.Size(75, 23);
            this.btnReject.TabIndex = 4;
            this.btnReject.Text = "Reject";
            this.btnReject.UseVisualStyleBackColor = true;
            this.btnReject.Click += new System.EventHandler(this.btnReject_Click);
            // 
            // btnTrust
            // 
            this.btnTrust.Location = new System.Drawing.Point(515, 504);
            this.btnTrust.Name = "btnTrust";
            this.btnTrust.Size = new System.Drawing.Size(75, 23);
            this.btnTrust.TabIndex = 5;
            this.btnTrust.Text = "Trust";
            this.btnTrust.UseVisualStyleBackColor = true;
            this.btnTrust.Click += new System.EventHandler(this.btnTrust_Click);
            // 
            // tbCertificateDetails
            // 
            this.tbCertificateDetails.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tbCertificateDetails.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbCertificateDetails.Location = new System.Drawing.Point(12, 291);
            this.tbCertificateDetails.Multiline = true;
            this.tbCertificateDetails.Name = "tbCertificateDetails";
            this.tbCertificateDetails.ReadOnly = true;
            this.tbCertificateDetails.Size = new System.Drawing.Size(659, 207);
            this.tbCertificateDetails.TabIndex = 2;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 266);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(89, 13);
            this.label3.TabIndex = 100;
            this.label3.Text = "Certificate Details";
            // 
            // gvTrustedCerts
            // 
            this.gvTrustedCerts.AllowUserToAddRows = false;
            this.gvTrustedCerts.AllowUserToDeleteRows = false;
            this.gvTrustedCerts.AllowUserToResizeRows = false;
            this.gvTrustedCerts.AutoGenerateColumns = false;
            this.gvTrustedCerts.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gvTrustedCerts.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.gvTrustedCerts.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.gvTrustedCerts.CausesValidation = false;
            this.gvTrustedCerts.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.gvTrustedCerts.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.gvTrustedCerts.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvTrustedCerts.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.nameDataGridViewTextBoxColumn1,
            this.thumbprintDataGridViewTextBoxColumn1,
            this.expirationDataGridViewTextBoxColumn1});
            this.gvTrustedCerts.DataSource = this.certificateDisplayInfoBindingSource;
            this.gvTrustedCerts.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.gvTrustedCerts.EnableHeadersVisualStyles = false;
            this.gvTrustedCerts.GridColor = System.Drawing.SystemColors.ControlLightLight;
            this.gvTrustedCerts.Location = new System.Drawing.Point(15, 25);
            this.gvTrustedCerts.MultiSelect = false;
            this.gvTrustedCerts.Name = "gvTrustedCerts";
            this.gvTrustedCerts.ReadOnly = true;
            this.gvTrustedCerts.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.gvTrustedCerts.RowHeadersVisible = false;
            this.gvTrustedCerts.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gvTrustedCerts.Size = new System.Drawing.Size(656, 100);
            this.gvTrustedCerts.TabIndex = 8;
            this.gvTrustedCerts.SelectionChanged += new System.EventHandler(this.gvTrustedCerts_SelectionChanged);
            this.gvTrustedCerts.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.gvTrustedCerts_DataBindingComplete);
            // 
            // gvRejectedCerts
            // 
            this.gvRejectedCerts.AllowUserToAddRows = false;
            this.gvRejectedCerts.AllowUserToDeleteRows = false;
            this.gvRejectedCerts.AllowUserToResizeRows = false;
            this.gvRejectedCerts.AutoGenerateColumns = false;
            this.gvRejectedCerts.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gvRejectedCerts.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.gvRejectedCerts.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.gvRejectedCerts.CausesValidation = false;
            this.gvRejectedCerts.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.gvRejectedCerts.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.gvRejectedCerts.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvRejectedCerts.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.nameDataGridViewTextBoxColumn,
            this.thumbprintDataGridViewTextBoxColumn,
            this.expirationDataGridViewTextBoxColumn});
            this.gvRejectedCerts.DataSource = this.certificateDisplayInfoBindingSource;
            this.gvRejectedCerts.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.gvRejectedCerts.EnableHeadersVisualStyles = false;
            this.gvRejectedCerts.GridColor = System.Drawing.SystemColors.ControlLightLight;
            this.gvRejectedCerts.Location = new System.Drawing.Point(12, 153);
            this.gvRejectedCerts.MultiSelect = false;
            this.gvRejectedCerts.Name = "gvRejectedCerts";
            this.gvRejectedCerts.ReadOnly = true;
            this.gvRejectedCerts.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.gvRejectedCerts.RowHeadersVisible = false;
            this.gvRejectedCerts.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gvRejectedCerts.Size = new System.Drawing.Size(659, 100);
            this.gvRejectedCerts.TabIndex = 6;
            this.gvRejectedCerts.SelectionChanged += new System.EventHandler(this.gvRejectedCerts_SelectionChanged);
            this.gvRejectedCerts.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.gvRejectedCerts_DataBindingComplete);
            // 
            // nameDataGridViewTextBoxColumn
            // 
            this.nameDataGridViewTextBoxColumn.DataPropertyName = "Name";
            this.nameDataGridViewTextBoxColumn.FillWeight = 80F;
            this.nameDataGridViewTextBoxColumn.HeaderText = "Name";
            this.nameDataGridViewTextBoxColumn.Name = "nameDataGridViewTextBoxColumn";
            this.nameDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // thumbprintDataGridViewTextBoxColumn
            // 
            this.thumbprintDataGridViewTextBoxColumn.DataPropertyName = "Thumbprint";
            this.thumbprintDataGridViewTextBoxColumn.HeaderText = "Thumbprint";
            this.thumbprintDataGridViewTextBoxColumn.Name = "thumbprintDataGridViewTextBoxColumn";
            this.thumbprintDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // expirationDataGridViewTextBoxColumn
            // 
            this.expirationDataGridViewTextBoxColumn.DataPropertyName = "Expiration";
            this.expirationDataGridViewTextBoxColumn.FillWeight = 50F;
            this.expirationDataGridViewTextBoxColumn.HeaderText = "Expiration";
            this.expirationDataGridViewTextBoxColumn.Name = "expirationDataGridViewTextBoxColumn";
            this.expirationDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // certificateDisplayInfoBindingSource
            // 
            this.certificateDisplayInfoBindingSource.DataSource = typeof(CertificateDisplayInfo);
            // 
            // nameDataGridViewTextBoxColumn1
            // 
            this.nameDataGridViewTextBoxColumn1.DataPropertyName = "Name";
            this.nameDataGridViewTextBoxColumn1.FillWeight = 80F;
            this.nameDataGridViewTextBoxColumn1.HeaderText = "Name";
            this.nameDataGridViewTextBoxColumn1.Name = "nameDataGridViewTextBoxColumn1";
            this.nameDataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // thumbprintDataGridViewTextBoxColumn1
            // 
            this.thumbprintDataGridViewTextBoxColumn1.DataPropertyName = "Thumbprint";
            this.thumbprintDataGridViewTextBoxColumn1.HeaderText = "Thumbprint";
            this.thumbprintDataGridViewTextBoxColumn1.Name = "thumbprintDataGridViewTextBoxColumn1";
            this.thumbprintDataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // expirationDataGridViewTextBoxColumn1
            // 
            this.expirationDataGridViewTextBoxColumn1.DataPropertyName = "Expiration";
            this.expirationDataGridViewTextBoxColumn1.FillWeight = 50F;
            this.expirationDataGridViewTextBoxColumn1.HeaderText = "Expiration";
            this.expirationDataGridViewTextBoxColumn1.Name = "expirationDataGridViewTextBoxColumn1";
            this.expirationDataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // FormManageCerts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(683, 539);
            this.Controls.Add(this.gvRejectedCerts);
            this.Controls.Add(this.gvTrustedCerts);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbCertificateDetails);
            this.Controls.Add(this.btnTrust);
            this.Controls.Add(this.btnReject);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormManageCerts";
            this.Text = "Manage Certificates";
            ((System.ComponentModel.ISupportInitialize)(this.gvTrustedCerts)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvRejectedCerts)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.certificateDisplayInfoBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Label label1;
        private Label label2;
        private Button btnReject;
        private Button btnTrust;
        private TextBox tbCertificateDetails;
        private Label label3;
        private DataGridView gvTrustedCerts;
        private DataGridView gvRejectedCerts;
        private BindingSource certificateDisplayInfoBindingSource;
        private DataGridViewTextBoxColumn nameDataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn thumbprintDataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn expirationDataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn nameDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn thumbprintDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn expirationDataGridViewTextBoxColumn;
    }
}
