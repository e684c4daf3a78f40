/*
 * Lets the user move server certificates between the service's trusted and rejected lists.
 * UpdateCertsFromService fetches both lists through a ProcessMethodsClient, binds them to the two
 * grids, and resets the selection and the details box. Selecting a row shows that certificate's
 * details and enables the matching button. Trust acts on the rejected grid's selection and Reject
 * on the trusted grid's. Each reloads both lists only when the service call returns true.
 */
using TelneDor.OPC.Core.Models;
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace TelneDor.OPC.PLCServiceTray
{
    public partial class FormManageCerts : Form
    {
        /// <summary>
        /// Replaced on every refresh, so the buttons always call through the instance from the
        /// latest load.
        /// </summary>
        private ProcessMethodsClient _processMethodsClient;
        /// <summary>
        /// Snapshot of the last fetched lists; the grids are bound to copies wrapped in
        /// CertificateDisplayInfo.
        /// </summary>
        private ServerCertificates _serverCertificates;

        public FormManageCerts()
        {
            InitializeComponent();
            // Loads data as soon as the controls exist, so the form opens with both lists filled.
            UpdateCertsFromService();
        }

        #region Utility

        private void UpdateCertsFromService()
        {
            _processMethodsClient = new ProcessMethodsClient();
            _serverCertificates = _processMethodsClient.GetServerCertificates();

            var trustedCerts = _serverCertificates.TrustedCertificates.Select(c => new CertificateDisplayInfo(c)).ToList();
            // Assigning DataSource raises DataBindingComplete, whose handler clears this grid's
            // selection and the details text.
            gvTrustedCerts.DataSource = trustedCerts;
            var rejectedCerts = _serverCertificates.RejectedCertificates.Select(c => new CertificateDisplayInfo(c)).ToList();
            gvRejectedCerts.DataSource = rejectedCerts;

            UpdateButtonStates();
            // Leaves no row selected after a reload, so the user must pick a certificate again
            // before Trust or Reject is enabled.
            gvTrustedCerts.ClearSelection();
            gvRejectedCerts.ClearSelection();
            tbCertificateDetails.Text = string.Empty;

            label3.Focus();
        }

        private void gvTrustedCerts_SelectionChanged(object sender, EventArgs e)
        {
            if (gvTrustedCerts.SelectedRows.Count > 0)
            {
                // Rows whose bound item is not a CertificateDisplayInfo are skipped, leaving the
                // previous details text in place.
                if (gvTrustedCerts.SelectedRows[0].DataBoundItem is CertificateDisplayInfo certificateDisplayInfo)
                {
                    PrintCertDetails(certificateDisplayInfo.Certificate);
                }
            }

            // Runs even when the selection became empty, so Reject is disabled again.
            UpdateButtonStates();
        }

        private void gvRejectedCerts_SelectionChanged(object sender, EventArgs e)
        {
            if (gvRejectedCerts.SelectedRows.Count > 0)
            {
                if (gvRejectedCerts.SelectedRows[0].DataBoundItem is CertificateDisplayInfo certificateDisplayInfo)
                {
                    PrintCertDetails(certificateDisplayInfo.Certificate);
                }
            }

            UpdateButtonStates();
        }

        private void gvTrustedCerts_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            gvTrustedCerts.ClearSelection();
            tbCertificateDetails.Text = string.Empty;
        }

        private void gvRejectedCerts_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            gvRejectedCerts.ClearSelection();
            tbCertificateDetails.Text = string.Empty;
        }
        private void PrintCertDetails(X509Certificate2 cert)
        {
            tbCertificateDetails.Text =
                "Friendly Name: " + cert.FriendlyName + Environment.NewLine +
                "Subject: " + cert.Subject + Environment.NewLine +
                "Issuer: " + cert.Issuer + Environment.NewLine +
                $"Version: {cert.Version}" + Environment.NewLine +
                "Valid Date: " + cert.GetEffectiveDateString() + Environment.NewLine +
                "Expiry Date: " + cert.GetExpirationDateString() + Environment.NewLine +
                "Thumbprint: " + cert.Thumbprint + Environment.NewLine +
                "Serial Number: " + cert.SerialNumber + Environment.NewLine;

            label1.Focus();
        }

        private void btnTrust_Click(object sender, EventArgs e)
        {
            // Relies on btnTrust being enabled only while the rejected grid has a selected row, as
            // set by UpdateButtonStates.
            var thumbprint = ((CertificateDisplayInfo)gvRejectedCerts.SelectedRows[0].DataBoundItem).Certificate.Thumbprint;
            // A false result leaves both grids and the current selection unchanged.
            if (_processMethodsClient.TrustCertificate(thumbprint))
            {
                UpdateCertsFromService();
            }
        }

        private void btnReject_Click(object sender, EventArgs e)
        {
            var thumbprint = ((CertificateDisplayInfo)gvTrustedCerts.SelectedRows[0].DataBoundItem).Certificate.Thumbprint;
            if (_processMethodsClient.RejectCertificate(thumbprint))
            {
                UpdateCertsFromService();
            }
        }

        private void UpdateButtonStates()
        {
            // The two grids keep separate selections, so both buttons can be enabled at once, each
            // acting on its own grid.
            btnReject.Enabled = gvTrustedCerts.SelectedRows.Count > 0;
            btnTrust.Enabled = gvRejectedCerts.SelectedRows.Count > 0;
        }
        #endregion
    }
}
