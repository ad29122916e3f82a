/*
 * Shows a progress bar for the current file and one for the whole operation, plus text with the
 * time left and the speed. The caller calls StartOperation once with the item count and total
 * bytes. For each file it then calls StartFile, then SetFileProgress with the bytes done so far,
 * then CompleteFile, which adds that file's length to the finished total. ResetFileProgress
 * restarts the count for the current file. Every one of these calls recomputes both bars as
 * percentages. The Cancel button only sets DeviceClient.Cancelled.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

//Filecopy progressbar.
public sealed class CopyProgressForm : Form {
    private System.ComponentModel.IContainer components;
    private ProgressBar totalProgressBar;
    private ProgressBar fileProgressBar;
    private Label totalLabel;
    private Label fileNameLabel;
    private Label statusLabel;
    private Label fileLabel;
    private Label estimateLabel;
    private Button cancelButton;

    //Total length of all files.
    private long totalLength;
    //Total finished length off all files.
    private long finishedLength;
    //Number of items.
    private int itemCount;
    //Length of current file.
    private long fileLength;
    //Length of current file done.
    private long fileDone;
    //Start time.
    private DateTime startTime = DateTime.Now;
    //Last estimate update.
    private DateTime lastUpdate = DateTime.Now;

    //Constructor
    public CopyProgressForm() {
        this.InitializeComponent();
    }
    //Clean up components.
    protected override void Dispose(bool disposing) {
        if(disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }
    //Create and place the controls.
    private void InitializeComponent() {
        this.totalProgressBar = new ProgressBar();
        this.fileProgressBar = new ProgressBar();
        this.totalLabel = new Label();
        this.fileNameLabel = new Label();
        this.statusLabel = new Label();
        this.fileLabel = new Label();
        this.estimateLabel = new Label();
        this.cancelButton = new Button();
        this.SuspendLayout();
        //Total progress.
        this.totalProgressBar.Location = new Point(12, 123);
        this.totalProgressBar.Name = StringResources.GetString(673677836);
        this.totalProgressBar.Size = new Size(368, 22);
        this.totalProgressBar.TabIndex = 0;
        //File progress.
        this.fileProgressBar.Location = new Point(12, 72);
        this.fileProgressBar.Name = StringResources.GetString(673677855);
        this.fileProgressBar.Size = new Size(368, 22);
        this.fileProgressBar.TabIndex = 1;
        //Total label.
        this.totalLabel.AutoSize = true;
        this.totalLabel.Location = new Point(12, 107);
        this.totalLabel.Name = StringResources.GetString(673678314);
        this.totalLabel.Size = new Size(77, 13);
        this.totalLabel.TabIndex = 3;
        this.totalLabel.Text = StringResources.GetString(673678335);
        //File name label.
        this.fileNameLabel.Location = new Point(12, 35);
        this.fileNameLabel.Name = StringResources.GetString(673678293);
        this.fileNameLabel.Size = new Size(368, 34);
        this.fileNameLabel.TabIndex = 4;
        this.fileNameLabel.Text = StringResources.GetString(673678298);
        //Status label.
        this.statusLabel.AutoSize = true;
        this.statusLabel.Location = new Point(12, 9);
        this.statusLabel.Name = StringResources.GetString(673678249);
        this.statusLabel.Size = new Size(0, 13);
        this.statusLabel.TabIndex = 5;
        //File label.
        this.fileLabel.AutoSize = true;
        this.fileLabel.Location = new Point(12, 9);
        this.fileLabel.Name = StringResources.GetString(673678270);
        this.fileLabel.Size = new Size(60, 13);
        this.fileLabel.TabIndex = 2;
        this.fileLabel.Text = StringResources.GetString(673678211);
        //Estimate label.
        this.estimateLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.estimateLabel.Location = new Point(99, 107);
        this.estimateLabel.Name = StringResources.GetString(673678239);
        this.estimateLabel.Size = new Size(281, 13);
        this.estimateLabel.TabIndex = 6;
        this.estimateLabel.Text = StringResources.GetString(673678188);
        this.estimateLabel.TextAlign = ContentAlignment.TopRight;
        //Cancel button.
        this.cancelButton.Location = new Point(291, 3);
        this.cancelButton.Name = StringResources.GetString(673678193);
        this.cancelButton.Size = new Size(89, 24);
        this.cancelButton.TabIndex = 7;
        this.cancelButton.Text = StringResources.GetString(673678151);
        this.cancelButton.UseVisualStyleBackColor = true;
        this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
        //Form.
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(392, 157);
        this.Controls.Add(this.cancelButton);
        this.Controls.Add(this.estimateLabel);
        this.Controls.Add(this.statusLabel);
        this.Controls.Add(this.fileNameLabel);
        this.Controls.Add(this.totalLabel);
        this.Controls.Add(this.fileLabel);
        this.Controls.Add(this.fileProgressBar);
        this.Controls.Add(this.totalProgressBar);
        this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        this.Name = StringResources.GetString(673678155);
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = StringResources.GetString(673678170);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    //Start a new operation with the number of items and the total length of all files.
    public void StartOperation(int count, long total) {
        this.startTime = DateTime.Now;
        this.lastUpdate = DateTime.Now;
        this.itemCount = count;
        // Both bars work in percent, so their maximum is 100 whatever the byte counts are.
        this.totalProgressBar.Value = 0;
        this.fileProgressBar.Value = 0;
        this.totalLength = total;
        this.finishedLength = 0L;
        this.totalProgressBar.Maximum = 100;
        this.fileProgressBar.Maximum = 100;
        this.estimateLabel.Text = string.Empty;
    }
    //Start a new file with its name and length.
    public void StartFile(string fileName, long length) {
        this.fileNameLabel.Text = fileName;
        this.fileDone = 0L;
        this.fileProgressBar.Value = 0;
        this.fileLength = length;
        // Redraws both bars: the file bar shows 0, and the total bar shows finishedLength alone.
        this.UpdateProgressBars();
    }
    //Reset current filecopy length.
    public void ResetFileProgress() {
        this.fileDone = 0L;
        this.fileProgressBar.Value = 0;
        this.UpdateProgressBars();
    }
    //Add the current file to the finished length.
    public void CompleteFile() {
        // fileDone is cleared before fileLength is added, so UpdateProgressBars does not count
        // this file twice.
        this.fileDone = 0L;
        // The whole fileLength is added, not fileDone, so the total counts the full file even if
        // the last reported progress was lower.
        this.finishedLength = this.finishedLength + this.fileLength;
        this.UpdateProgressBars();
    }
    //Set progress on current file and recalculate the estimate.
    public void SetFileProgress(int bytesDone) {
        // bytesDone is the running count for the current file, not an increment.
        this.fileDone = bytesDone;
        DateTime now = DateTime.Now;
        TimeSpan timeSpan = now.Subtract(this.lastUpdate);
        // Recomputes the estimate at most once per second to keep the label readable, and only once
        // bytes have come, as no speed gives no estimate. The bars still update on every call.
        if(timeSpan.TotalMilliseconds >= 1000.0 && this.finishedLength + this.fileDone > 0) {
            double done = this.finishedLength + this.fileDone;
            TimeSpan ts = now.Subtract(this.startTime);
            // Speed is in bytes per second. Example: 3,145,728 bytes done 6 s after the start
            // gives 524,288 bytes/s.
            double speed = done / (ts.TotalMilliseconds / 1000.0);
            double left = this.totalLength - (this.finishedLength + this.fileDone);
            // Milliseconds left. Example: with 7,340,032 bytes left at 524,288 bytes/s, this is
            // 7,340,032 / 524,288 × 1000 = 14,000 ms, shown as 0 h 0 min 14 s.
            double remaining = left / speed * 1000.0;

            // Only the Hours, Minutes and Seconds parts of this TimeSpan are shown.
            TimeSpan remainingTime = new TimeSpan(0, 0, 0, 0, (int) remaining);
            string rest = StringResources.GetString(673678137) + 
                remainingTime.Hours.ToString(StringResources.GetString(673678093)) + 
                StringResources.GetString(673678102) + 
                remainingTime.Minutes.ToString(StringResources.GetString(673678093)) + 
                StringResources.GetString(673678102) + 
                remainingTime.Seconds.ToString(StringResources.GetString(673678093));

            // Dividing the speed by 1024 gives KB/s; 524,288 bytes/s is shown as 512.
            this.estimateLabel.Text = rest + StringResources.GetString(673678110) + (speed / 1024.0).ToString(StringResources.GetString(673677543)) + StringResources.GetString(673677546);
            this.lastUpdate = now;
        }
        this.UpdateProgressBars();
    }
    //Recalculate progress.
    private void UpdateProgressBars() {
        int percent;
        //Percentage of total filecopy.
        percent = (int) ((double) (this.finishedLength + this.fileDone) / this.totalLength * 100.0);
        if(percent > this.totalProgressBar.Maximum)
            percent = this.totalProgressBar.Maximum;
        if(percent < this.totalProgressBar.Minimum)
            percent = this.totalProgressBar.Minimum;
        this.totalProgressBar.Value = percent;
        //Percentage of current file.
        percent = (int) ((double) this.fileDone / this.fileLength * 100.0);
        if(percent > this.fileProgressBar.Maximum)
            percent = this.fileProgressBar.Maximum;
        if(percent < this.fileProgressBar.Minimum)
            percent = this.fileProgressBar.Minimum;
        this.fileProgressBar.Value = percent;
    }
    //Cancel the ongoing operation.
    private void cancelButton_Click(object sender, EventArgs e) {
        // The form is not closed here; the flag is all that changes.
        DeviceClient.Cancelled = true;
    }
}
