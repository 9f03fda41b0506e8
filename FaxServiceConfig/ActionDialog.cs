using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// Runs the numbered steps of a GetNextAction, showing the text each step returns. The first
    /// step's text is a question: nothing more runs until the user answers OK. The steps then run
    /// one after another until one returns null. A step may move action_index on to skip steps,
    /// or set it to -1 to stop; action_index is left at the last step run (still at the first
    /// when the user cancels).
    /// </summary>
    class ActionDialog : Form
    {
        public interface GetNextAction
        {
            string get_next_message(int action_index);
        }

        public GetNextAction getNextAction;
        public int action_index;

        /// <summary>
        /// getNextAction may be set after construction; the first step runs when the dialog is
        /// shown. skip_action_steps_ahead is the number of the first step.
        /// </summary>
        public ActionDialog(GetNextAction gna, int skip_action_steps_ahead)
        {
            this.getNextAction = gna;
            this.action_index = skip_action_steps_ahead;
            InitializeComponent();
            this.Text = Program.strings[FaxServiceConfig_Strings.Application_title];
            this.Icon = Properties.Resources.FaxMachine;
        }

        private void ActionDialog_Shown(object sender, EventArgs e)
        {
            string message = getNextAction.get_next_message(action_index);
            if (message == null || action_index < 0)
            {
                this.DialogResult = action_index < 0 ? DialogResult.Abort : DialogResult.OK;
                return;
            }
            MessageLabel.Text = message;
        }

        private void MyOKButton_Click(object sender, EventArgs e)
        {
            MyOKButton.Enabled = MyCancelButton.Enabled = false;
            this.UseWaitCursor = true;
            string message;
            // Each step's text stays shown while the next step runs.
            while (action_index >= 0 && (message = getNextAction.get_next_message(++action_index)) != null && action_index >= 0)
            {
                MessageLabel.Text = message;
                MessageLabel.Refresh();
                Application.DoEvents();
            }
            this.UseWaitCursor = false;
            this.DialogResult = action_index < 0 ? DialogResult.Abort : DialogResult.OK;
        }

        private void MyCancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void InitializeComponent()
        {
            this.MessageLabel = new System.Windows.Forms.Label();
            this.MyOKButton = new System.Windows.Forms.Button();
            this.MyCancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.Location = new System.Drawing.Point(16, 16);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new System.Drawing.Size(412, 76);
            this.MessageLabel.TabIndex = 2;
            this.MessageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.MessageLabel.UseCompatibleTextRendering = true;
            // 
            // MyOKButton
            // 
            this.MyOKButton.Location = new System.Drawing.Point(232, 104);
            this.MyOKButton.Name = "MyOKButton";
            this.MyOKButton.Size = new System.Drawing.Size(93, 27);
            this.MyOKButton.TabIndex = 0;
            this.MyOKButton.Text = "OK";
            this.MyOKButton.UseCompatibleTextRendering = true;
            this.MyOKButton.UseVisualStyleBackColor = true;
            this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
            // 
            // MyCancelButton
            // 
            this.MyCancelButton.Location = new System.Drawing.Point(335, 104);
            this.MyCancelButton.Name = "MyCancelButton";
            this.MyCancelButton.Size = new System.Drawing.Size(93, 27);
            this.MyCancelButton.TabIndex = 1;
            this.MyCancelButton.Text = "Cancel";
            this.MyCancelButton.UseCompatibleTextRendering = true;
            this.MyCancelButton.UseVisualStyleBackColor = true;
            this.MyCancelButton.Click += new System.EventHandler(this.MyCancelButton_Click);
            // 
            // ActionDialog
            // 
            this.AcceptButton = this.MyOKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyCancelButton;
            this.ClientSize = new System.Drawing.Size(444, 145);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.MyOKButton);
            this.Controls.Add(this.MyCancelButton);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActionDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Shown += new System.EventHandler(this.ActionDialog_Shown);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label MessageLabel;
        private System.Windows.Forms.Button MyOKButton;
        private System.Windows.Forms.Button MyCancelButton;
    }
}
