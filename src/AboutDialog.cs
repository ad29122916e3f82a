using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;

//About dialog.
internal sealed partial class AboutDialog : Form {
    private IContainer components;
    private TableLayoutPanel tableLayoutPanel;
    private PictureBox logoPictureBox;
    private Label productNameLabel;
    private Label versionLabel;
    private Label copyrightLabel;
    private Label companyNameLabel;
    private TextBox descriptionTextBox;
    private Button okButton;

    public AboutDialog() {
        // This has to run first, because the label and text box fields stay null until it creates
        // them.
        InitializeComponent();
        this.Text = string.Format(StringResources.GetString(673677862), GetAssemblyTitle());
        this.productNameLabel.Text = GetAssemblyProduct();
        this.versionLabel.Text = string.Format(StringResources.GetString(673677874), GetAssemblyVersion());
        this.copyrightLabel.Text = GetAssemblyCopyright();
        this.companyNameLabel.Text = GetAssemblyCompany();
        this.descriptionTextBox.Text = GetAssemblyDescription();
    }
    //Clean up components.
    protected override void Dispose(bool disposing) {
        // components can be null when the form owns no container-held components, so it is checked
        // before it is disposed.
        if(disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }
}
