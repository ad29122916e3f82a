/*
 * Prompts for a single line of text. Clicking OK passes the text to
 * MainForm.Instance.UnlockAdvancedTabs and closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

//Message prompt
public sealed class InputDialog : Form {
    private TextBox inputTextBox;
    private Button okButton;
    private IContainer components;

    public InputDialog() {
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
        this.inputTextBox = new TextBox();
        this.okButton = new Button();
        this.SuspendLayout();
        //Input text.
        this.inputTextBox.Location = new Point(3, 12);
        this.inputTextBox.Name = StringResources.GetString(673677566);
        this.inputTextBox.Size = new Size(222, 20);
        this.inputTextBox.TabIndex = 0;
        //Ok button.
        this.okButton.Location = new Point(268, 12);
        this.okButton.Name = StringResources.GetString(673678193);
        this.okButton.Size = new Size(74, 20);
        this.okButton.TabIndex = 1;
        this.okButton.Text = StringResources.GetString(673677517);
        this.okButton.UseVisualStyleBackColor = true;
        this.okButton.Click += new EventHandler(this.okButton_Click);
        //Form.
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(354, 47);
        this.Controls.Add(this.okButton);
        this.Controls.Add(this.inputTextBox);
        this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        this.Name = StringResources.GetString(673677526);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = StringResources.GetString(673677526);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    //Pass the entered text to the main form and close.
    private void okButton_Click(object sender, EventArgs e) {
        // The text is passed as typed: no trimming or empty check is done here.
        string text = this.inputTextBox.Text;
        MainForm.Instance.UnlockAdvancedTabs(text);
        this.Close();
    }
}
