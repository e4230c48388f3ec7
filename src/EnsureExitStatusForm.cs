/*
 * Shows the progress of a wait for a monitored process to exit: a status line, the process ID and
 * name, an exited flag, CPU time, and a bar of elapsed seconds against allowed seconds. Each of
 * the four internal methods wraps its work in a delegate and hands it, with the form, to
 * ControlsHelper.SafeBeginInvoke, so callers on other threads never touch the controls directly.
 * ShowForm and CloseForm also catch and trace any exception raised while showing or closing the
 * form.
 */
using Agilent.SA.Utils;
using System;
using System.Windows.Forms;

namespace EnsureProcessExit
{
    /// <summary>
    /// Each value maps to one fixed text in SetStatusEnum. A value with no case falls to the
    /// default branch and leaves the status box unchanged.
    /// </summary>
    enum StatusEnum { WaitingForExit, ExitedCleanly, Terminating, ErrorAccessingProcess, ProcessMismatch };

    public class EnsureExitStatusForm : Form
    {
        public EnsureExitStatusForm()
        {
            InitializeComponent();
        }

        internal void ShowForm()
        {
            ControlsHelper.SafeBeginInvoke(this, (MethodInvoker)delegate {
                try
                {
                    // TopMost and Visible are set only when they are not already set, and then
                    // Show() is called, so a repeated call leaves an already visible form in
                    // place.
                    if (!TopMost) { TopMost = true; }
                    if (!Visible) { Visible = true; }
                    Show();
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("{0} while trying to Show() status form. Msg: {1}", e.GetType().Name, e.Message), EnsureProcessExitApp.DebugName);
                }
            });
        }

        internal void CloseForm()
        {
            ControlsHelper.SafeBeginInvoke(this, (MethodInvoker)delegate {
                try
                {
                    Close();
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("{0} while trying to Close() status form. Msg: {1}", e.GetType().Name, e.Message), EnsureProcessExitApp.DebugName);
                }
            });
        }

        internal void SetStatus(double elapsedSeconds, int termSeconds, int procId, string procName, bool hasExited, TimeSpan processorTime)
        {
            ControlsHelper.SafeBeginInvoke(this, (MethodInvoker)delegate
             {
                 // Seconds are scaled by 100 so the integer progress bar moves in hundredths of a
                 // second. For example, 12.347 s elapsed of 20 gives a value of 1235 against a
                 // maximum of 2000.
                 int elapsedCount = (int)Math.Round(elapsedSeconds * 100.0);
                 int maxCount = (termSeconds * 100);
                 ProcessIdTextBox.Text = procId.ToString();
                 ProcessNameTextBox.Text = procName;
                 HasExitedCheckBox.Checked = hasExited;
                 CpuTimeTextBox.Text = processorTime.ToString();
                 // Maximum is set before Value, and Value is capped at maxCount because the
                 // monitor can report a time just past the limit. For example, 20.15 s of 20 gives
                 // 2015, which is shown as 2000. A ProgressBar throws when Value exceeds Maximum.
                 ElapsedTimeBar.Maximum = maxCount;
                 ElapsedTimeBar.Minimum = 0;
                 ElapsedTimeBar.Value = elapsedCount > maxCount ? maxCount : elapsedCount;
                 ElapsedTimeSummaryTextBox.Text = string.Format("{0} of {1} seconds", elapsedSeconds.ToString("0.00"), termSeconds);
                 // The repaint is forced at once so the new values appear without waiting for the
                 // next paint cycle.
                 this.Refresh();
             });
        }

        internal void SetStatusEnum(StatusEnum state)
        {
            ControlsHelper.SafeBeginInvoke(this, (MethodInvoker)delegate  {
                switch (state)
                {
                    case StatusEnum.ErrorAccessingProcess:
                        StatusTextBox.Text = "Error Accessing Process";
                        break;
                    case StatusEnum.ExitedCleanly:
                        StatusTextBox.Text = "Process Exited Cleanly";
                        break;
                    case StatusEnum.Terminating:
                        StatusTextBox.Text = "Forcing Process Termination";
                        break;
                    case StatusEnum.WaitingForExit:
                        StatusTextBox.Text = "Waiting For Normal Exit";
                        break;
                    case StatusEnum.ProcessMismatch:
                        StatusTextBox.Text = "Process Name Mismatch, Quiting";
                        break;
                    default:
                        break;
                }
            });
        }

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Releases the designer's component container only on an explicit dispose, then lets the
        /// base Form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.StatusLabel = new System.Windows.Forms.Label();
            this.StatusTextBox = new System.Windows.Forms.TextBox();
            this.ElapsedTimeBar = new System.Windows.Forms.ProgressBar();
            this.ElapsedTimeSummaryTextBox = new System.Windows.Forms.TextBox();
            this.ProcessIdLabel = new System.Windows.Forms.Label();
            this.ProcessNameLabel = new System.Windows.Forms.Label();
            this.HasExitedCheckBox = new System.Windows.Forms.CheckBox();
            this.ProcessIdTextBox = new System.Windows.Forms.TextBox();
            this.ProcessNameTextBox = new System.Windows.Forms.TextBox();
            this.CpuTimeTextBox = new System.Windows.Forms.TextBox();
            this.CpuTimeLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // StatusLabel
            // 
            this.StatusLabel.AutoSize = true;
            this.StatusLabel.Location = new System.Drawing.Point(34, 15);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(37, 13);
            this.StatusLabel.TabIndex = 0;
            this.StatusLabel.Text = "Status";
            // 
            // StatusTextBox
            // 
            this.StatusTextBox.Location = new System.Drawing.Point(77, 12);
            this.StatusTextBox.Name = "StatusTextBox";
            this.StatusTextBox.ReadOnly = true;
            this.StatusTextBox.Size = new System.Drawing.Size(156, 20);
            this.StatusTextBox.TabIndex = 1;
            // 
            // ElapsedTimeBar
            // 
            this.ElapsedTimeBar.Location = new System.Drawing.Point(12, 156);
            this.ElapsedTimeBar.Name = "ElapsedTimeBar";
            this.ElapsedTimeBar.Size = new System.Drawing.Size(436, 23);
            this.ElapsedTimeBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ElapsedTimeBar.TabIndex = 2;
            // 
            // ElapsedTimeSummaryTextBox
            // 
            this.ElapsedTimeSummaryTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ElapsedTimeSummaryTextBox.Location = new System.Drawing.Point(12, 138);
            this.ElapsedTimeSummaryTextBox.Name = "ElapsedTimeSummaryTextBox";
            this.ElapsedTimeSummaryTextBox.ReadOnly = true;
            this.ElapsedTimeSummaryTextBox.Size = new System.Drawing.Size(436, 13);
            this.ElapsedTimeSummaryTextBox.TabIndex = 3;
            this.ElapsedTimeSummaryTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // ProcessIdLabel
            // 
            this.ProcessIdLabel.AutoSize = true;
            this.ProcessIdLabel.Location = new System.Drawing.Point(12, 41);
            this.ProcessIdLabel.Name = "ProcessIdLabel";
            this.ProcessIdLabel.Size = new System.Drawing.Size(59, 13);
            this.ProcessIdLabel.TabIndex = 4;
            this.ProcessIdLabel.Text = "Process ID";
            // 
            // ProcessNameLabel
            // 
            this.ProcessNameLabel.AutoSize = true;
            this.ProcessNameLabel.Location = new System.Drawing.Point(36, 67);
            this.ProcessNameLabel.Name = "ProcessNameLabel";
            this.ProcessNameLabel.Size = new System.Drawing.Size(35, 13);
            this.ProcessNameLabel.TabIndex = 5;
            this.ProcessNameLabel.Text = "Name";
            // 
            // HasExitedCheckBox
            // 
            this.HasExitedCheckBox.AutoSize = true;
            this.HasExitedCheckBox.Location = new System.Drawing.Point(261, 14);
            this.HasExitedCheckBox.Name = "HasExitedCheckBox";
            this.HasExitedCheckBox.Size = new System.Drawing.Size(77, 17);
            this.HasExitedCheckBox.TabIndex = 6;
            this.HasExitedCheckBox.Text = "Has Exited";
            this.HasExitedCheckBox.UseVisualStyleBackColor = true;
            // 
            // ProcessIdTextBox
            // 
            this.ProcessIdTextBox.Location = new System.Drawing.Point(77, 38);
            this.ProcessIdTextBox.Name = "ProcessIdTextBox";
            this.ProcessIdTextBox.ReadOnly = true;
            this.ProcessIdTextBox.Size = new System.Drawing.Size(49, 20);
            this.ProcessIdTextBox.TabIndex = 7;
            // 
            // ProcessNameTextBox
            // 
            this.ProcessNameTextBox.Location = new System.Drawing.Point(77, 64);
            this.ProcessNameTextBox.Name = "ProcessNameTextBox";
            this.ProcessNameTextBox.ReadOnly = true;
            this.ProcessNameTextBox.Size = new System.Drawing.Size(261, 20);
            this.ProcessNameTextBox.TabIndex = 8;
            // 
            // CpuTimeTextBox
            // 
            this.CpuTimeTextBox.Location = new System.Drawing.Point(77, 90);
            this.CpuTimeTextBox.Name = "CpuTimeTextBox";
            this.CpuTimeTextBox.ReadOnly = true;
            this.CpuTimeTextBox.Size = new System.Drawing.Size(87, 20);
            this.CpuTimeTextBox.TabIndex = 10;
            // 
            // CpuTimeLabel
            // 
            this.CpuTimeLabel.AutoSize = true;
            this.CpuTimeLabel.Location = new System.Drawing.Point(16, 93);
            this.CpuTimeLabel.Name = "CpuTimeLabel";
            this.CpuTimeLabel.Size = new System.Drawing.Size(55, 13);
            this.CpuTimeLabel.TabIndex = 9;
            this.CpuTimeLabel.Text = "CPU Time";
            // 
            // EnsureExitStatusForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(460, 189);
            this.ControlBox = false;
            this.Controls.Add(this.CpuTimeTextBox);
            this.Controls.Add(this.CpuTimeLabel);
            this.Controls.Add(this.ProcessNameTextBox);
            this.Controls.Add(this.ProcessIdTextBox);
            this.Controls.Add(this.HasExitedCheckBox);
            this.Controls.Add(this.ProcessNameLabel);
            this.Controls.Add(this.ProcessIdLabel);
            this.Controls.Add(this.ElapsedTimeSummaryTextBox);
            this.Controls.Add(this.ElapsedTimeBar);
            this.Controls.Add(this.StatusTextBox);
            this.Controls.Add(this.StatusLabel);
            this.Name = "EnsureExitStatusForm";
            this.Text = "Ensure Exit";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// These controls are created in InitializeComponent. SetStatus and SetStatusEnum write to
        /// the read-only boxes, the bar and the check box.
        /// </summary>
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.TextBox StatusTextBox;
        private System.Windows.Forms.ProgressBar ElapsedTimeBar;
        private System.Windows.Forms.TextBox ElapsedTimeSummaryTextBox;
        private System.Windows.Forms.Label ProcessIdLabel;
        private System.Windows.Forms.Label ProcessNameLabel;
        private System.Windows.Forms.CheckBox HasExitedCheckBox;
        private System.Windows.Forms.TextBox ProcessIdTextBox;
        private System.Windows.Forms.TextBox ProcessNameTextBox;
        private System.Windows.Forms.TextBox CpuTimeTextBox;
        private System.Windows.Forms.Label CpuTimeLabel;
    }
}
