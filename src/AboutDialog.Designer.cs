using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

internal sealed partial class AboutDialog {
    //Create and place the controls.
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        this.tableLayoutPanel = new TableLayoutPanel();
        this.logoPictureBox = new PictureBox();
        this.productNameLabel = new Label();
        this.versionLabel = new Label();
        this.copyrightLabel = new Label();
        this.companyNameLabel = new Label();
        this.descriptionTextBox = new TextBox();
        this.okButton = new Button();
        this.tableLayoutPanel.SuspendLayout();
        this.SuspendLayout();
        //Layout: the logo on the left, the labels, description and button on the right.
        this.tableLayoutPanel.ColumnCount = 2;
        this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 67F));
        this.tableLayoutPanel.Dock = DockStyle.Fill;
        this.tableLayoutPanel.Location = new Point(9, 9);
        this.tableLayoutPanel.RowCount = 6;
        for(int row = 0; row < 4; row++)
            this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));
        this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));
        this.tableLayoutPanel.Size = new Size(417, 265);
        this.tableLayoutPanel.Controls.Add(this.logoPictureBox, 0, 0);
        this.tableLayoutPanel.Controls.Add(this.productNameLabel, 1, 0);
        this.tableLayoutPanel.Controls.Add(this.versionLabel, 1, 1);
        this.tableLayoutPanel.Controls.Add(this.copyrightLabel, 1, 2);
        this.tableLayoutPanel.Controls.Add(this.companyNameLabel, 1, 3);
        this.tableLayoutPanel.Controls.Add(this.descriptionTextBox, 1, 4);
        this.tableLayoutPanel.Controls.Add(this.okButton, 1, 5);
        //Logo.
        this.logoPictureBox.Dock = DockStyle.Fill;
        this.logoPictureBox.Image = ResourceStrings.GetAboutLogo();
        this.tableLayoutPanel.SetRowSpan(this.logoPictureBox, 6);
        this.logoPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
        this.logoPictureBox.TabStop = false;
        //Labels.
        foreach(Label label in new Label[] { this.productNameLabel, this.versionLabel, this.copyrightLabel, this.companyNameLabel }) {
            label.Dock = DockStyle.Fill;
            label.Margin = new Padding(6, 0, 3, 0);
            label.MaximumSize = new Size(0, 17);
            label.TextAlign = ContentAlignment.MiddleLeft;
        }
        //Description.
        this.descriptionTextBox.Dock = DockStyle.Fill;
        this.descriptionTextBox.Margin = new Padding(6, 3, 3, 3);
        this.descriptionTextBox.Multiline = true;
        this.descriptionTextBox.ReadOnly = true;
        this.descriptionTextBox.ScrollBars = ScrollBars.Both;
        this.descriptionTextBox.TabStop = false;
        //OK button.
        this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.okButton.DialogResult = DialogResult.Cancel;
        this.okButton.Size = new Size(75, 23);
        this.okButton.Text = "&OK";
        //Form.
        this.AcceptButton = this.okButton;
        this.CancelButton = this.okButton;
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(435, 283);
        this.Controls.Add(this.tableLayoutPanel);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Padding = new Padding(9);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.tableLayoutPanel.ResumeLayout(false);
        this.tableLayoutPanel.PerformLayout();
        this.ResumeLayout(false);
    }

    //The title, or the file name when the assembly has none.
    public string GetAssemblyTitle() {
        AssemblyTitleAttribute title = FindAttribute<AssemblyTitleAttribute>();
        if(title != null && title.Title != string.Empty)
            return title.Title;
        return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
    }
    public string GetAssemblyVersion() {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
    public string GetAssemblyDescription() {
        AssemblyDescriptionAttribute attribute = FindAttribute<AssemblyDescriptionAttribute>();
        return attribute == null ? string.Empty : attribute.Description;
    }
    public string GetAssemblyProduct() {
        AssemblyProductAttribute attribute = FindAttribute<AssemblyProductAttribute>();
        return attribute == null ? string.Empty : attribute.Product;
    }
    public string GetAssemblyCopyright() {
        AssemblyCopyrightAttribute attribute = FindAttribute<AssemblyCopyrightAttribute>();
        return attribute == null ? string.Empty : attribute.Copyright;
    }
    public string GetAssemblyCompany() {
        AssemblyCompanyAttribute attribute = FindAttribute<AssemblyCompanyAttribute>();
        return attribute == null ? string.Empty : attribute.Company;
    }
    private static T FindAttribute<T>() where T : System.Attribute {
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
        return attributes.Length == 0 ? null : (T)attributes[0];
    }
}
