using System;
using System.Windows.Forms;

namespace ErrorOutNamespace
{
    public partial class ErrorReportForm : Form
    {
        #region DataMembers

        /// <summary>
        /// The title of the form
        /// </summary>
        private string m_titleInfo;
        /// <summary>
        /// A small error description
        /// </summary>
        private string m_briefInfo;
        /// <summary>
        /// A longer error description
        /// </summary>
        private string m_bulkInfo;

        #endregion

        /// <summary>
        /// Initializes a new instance of the ErrorReportForm class
        /// </summary>
        public ErrorReportForm()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Gets or sets the TitleInfo property.
        /// </summary>
        public string TitleInfo
        {
            get
            {
                return m_titleInfo;
            }
            set
            {
                // The text of the control is updated even when the value is unchanged, so it
                // always matches the field.
                if (!object.ReferenceEquals(m_titleInfo, value))
                {
                    m_titleInfo = value;
                }

                this.Text = m_titleInfo;
            }
        }
        /// <summary>
        /// Gets or sets the BriefInfo property.
        /// </summary>
        public string BriefInfo
        {
            get
            {
                return m_briefInfo;
            }
            set
            {
                if (!object.ReferenceEquals(m_briefInfo, value))
                {
                    m_briefInfo = value;
                }

                this.m_detailTextBox.Text = m_briefInfo;
            }
        }
        /// <summary>
        /// Gets or sets the BulkInfo property.
        /// </summary>
        public string BulkInfo
        {
            get
            {
                return m_bulkInfo;
            }
            set
            {
                if (!object.ReferenceEquals(m_bulkInfo, value))
                {
                    m_bulkInfo = value;
                }

                this.m_outputTextBox.Text = m_bulkInfo;
            }
        }

        /// <summary>
        /// Closing this modal form ends ShowDialog, which lets the error thread show the next
        /// queued item.
        /// </summary>
        private void onExitButton(object sender, EventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Cut and Copy act only on the detailed-description box, which is read-only, so Cut may
        /// not remove any text.
        /// </summary>
        private void onCutButton(object sender, EventArgs e)
        {
            m_outputTextBox.Cut();
        }

        private void onCopyButton(object sender, EventArgs e)
        {
            m_outputTextBox.Copy();
        }
    }
}
