using ElraLor.Abstractions.Registry;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#nullable disable
namespace ElraLor.LiveSync.Revit.Dialogs;

public class DialogExporterEx : Form
{
  private readonly IRegistryProvider registryProvider;
  private readonly OptionsConfiguration configuration;
  private readonly OptionsExporter options;
  private IContainer components;
  private Label label3;
  private Button button1;
  private Button button2;
  private Label label1;
  public ComboBox InsertionPoint;
  private Label label2;
  public SaveFileDialog SaveFileDialog;
  public CheckBox SkipInteriorDetails;
  public CheckBox CollectTextures;
  private ToolTip toolTip1;
  public CheckBox ExportNodes;
  public CheckBox ExportLights;
  public CheckBox EmbedTextures;

  public DialogExporterEx(IRegistryProvider registryProvider, OptionsConfiguration configuration)
  {
    this.registryProvider = registryProvider;
    this.configuration = configuration;
    this.options = new OptionsExporter();
  }

  public OptionsExporter InitializeAndShow(string fileName, string lastDir)
  {
    this.InitializeComponent();
    this.options.LoadFromRegistry(this.registryProvider, this.configuration);
    this.InsertionPoint.SelectedIndex = this.options.InsertionPoint;
    this.InsertionPoint.SelectedIndex = this.options.InsertionPoint;
    this.SkipInteriorDetails.Checked = this.options.SkipInteriorDetails;
    this.CollectTextures.Checked = this.options.CollectTextures;
    this.EmbedTextures.Checked = this.options.EmbedTextures;
    this.ExportNodes.Checked = this.options.ExportNodes;
    this.ExportLights.Checked = this.options.ExportLights;
    this.CollectTextures.Enabled = !this.EmbedTextures.Checked;
    this.SaveFileDialog.FileName = fileName;
    this.SaveFileDialog.InitialDirectory = lastDir;
    this.SaveFileDialog.RestoreDirectory = true;
    return this.ShowDialog() != DialogResult.OK || this.SaveFileDialog.FileName == "" ? null : this.options;
  }

  private void button1_Click(object sender, EventArgs e)
  {
    this.SaveFileDialog.Filter = "COLLADA file|*.dae";
    this.SaveFileDialog.Title = "Save as COLLADA file";
    if (this.SaveFileDialog.ShowDialog() == DialogResult.Cancel)
      this.DialogResult = DialogResult.None;
    this.options.FilePath = this.SaveFileDialog.FileName;
    this.options.InsertionPoint = this.InsertionPoint.SelectedIndex;
    this.options.SkipInteriorDetails = this.SkipInteriorDetails.Checked;
    this.options.CollectTextures = this.CollectTextures.Checked;
    this.options.EmbedTextures = this.EmbedTextures.Checked;
    this.options.ExportNodes = this.ExportNodes.Checked;
    this.options.ExportLights = this.ExportLights.Checked;
    this.options.SaveToRegistry(this.registryProvider, this.configuration);
  }

  private void EmbedTextures_CheckedChanged(object sender, EventArgs e)
  {
    this.CollectTextures.Enabled = !this.EmbedTextures.Checked;
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && this.components != null)
      this.components.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    this.components = new System.ComponentModel.Container();
    ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof (DialogExporterEx));
    this.label3 = new Label();
    this.button1 = new Button();
    this.button2 = new Button();
    this.label1 = new Label();
    this.InsertionPoint = new ComboBox();
    this.label2 = new Label();
    this.SaveFileDialog = new SaveFileDialog();
    this.SkipInteriorDetails = new CheckBox();
    this.CollectTextures = new CheckBox();
    this.toolTip1 = new ToolTip(this.components);
    this.ExportNodes = new CheckBox();
    this.ExportLights = new CheckBox();
    this.EmbedTextures = new CheckBox();
    this.SuspendLayout();
    this.label3.AutoSize = true;
    this.label3.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, (byte) 238);
    this.label3.Location = new Point(63, 13);
    this.label3.Name = "label3";
    this.label3.Size = new Size(145, 20);
    this.label3.TabIndex = 0;
    this.label3.Text = "Export to Lordero";
    this.label3.TextAlign = ContentAlignment.TopCenter;
    this.button1.DialogResult = DialogResult.OK;
    this.button1.Location = new Point(28, 199);
    this.button1.Name = "button1";
    this.button1.Size = new Size(98, 23);
    this.button1.TabIndex = 8;
    this.button1.Text = "Export";
    this.button1.UseVisualStyleBackColor = true;
    this.button1.Click += new EventHandler(this.button1_Click);
    this.button2.DialogResult = DialogResult.Cancel;
    this.button2.Location = new Point(146, 199);
    this.button2.Name = "button2";
    this.button2.Size = new Size(98, 23);
    this.button2.TabIndex = 9;
    this.button2.Text = "Cancel";
    this.button2.UseVisualStyleBackColor = true;
    this.label1.AutoSize = true;
    this.label1.Location = new Point(9, 49);
    this.label1.Name = "label1";
    this.label1.Size = new Size(77, 13);
    this.label1.TabIndex = 1;
    this.label1.Text = "Insertion Point:";
    this.toolTip1.SetToolTip(this.label1, "Defines insertion point of object in Lordero");
    this.InsertionPoint.DropDownStyle = ComboBoxStyle.DropDownList;
    this.InsertionPoint.FormattingEnabled = true;
    this.InsertionPoint.Items.AddRange(new object[2]
    {
      "Base Point (project north)",
      "Survey Point (true north)"
    });
    this.InsertionPoint.Location = new Point(99, 46);
    this.InsertionPoint.Name = "InsertionPoint";
    this.InsertionPoint.Size = new Size(145, 21);
    this.InsertionPoint.TabIndex = 2;
    this.toolTip1.SetToolTip(this.InsertionPoint, "Defines insertion point of object in Lordero");
    this.label2.AutoSize = true;
    this.label2.BackColor = SystemColors.ButtonFace;
    this.label2.Location = new Point(292, 270);
    this.label2.Name = "label2";
    this.label2.Size = new Size(104, 13);
    this.label2.TabIndex = 9;
    this.label2.Text = "Skip smaller than [m]";
    this.label2.Visible = false;
    this.SkipInteriorDetails.AutoSize = true;
    this.SkipInteriorDetails.Location = new Point(12, 165);
    this.SkipInteriorDetails.Name = "SkipInteriorDetails";
    this.SkipInteriorDetails.Size = new Size(114, 17);
    this.SkipInteriorDetails.TabIndex = 7;
    this.SkipInteriorDetails.Text = "Skip interior details";
    this.toolTip1.SetToolTip(this.SkipInteriorDetails, "Skip all interior elements.");
    this.SkipInteriorDetails.UseVisualStyleBackColor = true;
    this.CollectTextures.AutoSize = true;
    this.CollectTextures.Location = new Point(12, 73);
    this.CollectTextures.Name = "CollectTextures";
    this.CollectTextures.Size = new Size(98, 17);
    this.CollectTextures.TabIndex = 3;
    this.CollectTextures.Text = "Collect textures";
    this.toolTip1.SetToolTip(this.CollectTextures, "Copy all textures to subfolder and change texture paths to relative.");
    this.CollectTextures.UseVisualStyleBackColor = true;
    this.ExportNodes.AutoSize = true;
    this.ExportNodes.Location = new Point(12, 119);
    this.ExportNodes.Name = "ExportNodes";
    this.ExportNodes.Size = new Size(88, 17);
    this.ExportNodes.TabIndex = 5;
    this.ExportNodes.Text = "Export nodes";
    this.toolTip1.SetToolTip(this.ExportNodes, "Export nodes for the 'Place item on nodes' function");
    this.ExportNodes.UseVisualStyleBackColor = true;
    this.ExportLights.AutoSize = true;
    this.ExportLights.Location = new Point(12, 142);
    this.ExportLights.Name = "ExportLights";
    this.ExportLights.Size = new Size(83, 17);
    this.ExportLights.TabIndex = 6;
    this.ExportLights.Text = "Export lights";
    this.toolTip1.SetToolTip(this.ExportLights, "Export lights");
    this.ExportLights.UseVisualStyleBackColor = true;
    this.EmbedTextures.AutoSize = true;
    this.EmbedTextures.Location = new Point(12, 96);
    this.EmbedTextures.Name = "EmbedTextures";
    this.EmbedTextures.Size = new Size(99, 17);
    this.EmbedTextures.TabIndex = 4;
    this.EmbedTextures.Text = "Embed textures";
    this.toolTip1.SetToolTip(this.EmbedTextures, "Embed all textures in to the output file.");
    this.EmbedTextures.UseVisualStyleBackColor = true;
    this.EmbedTextures.CheckedChanged += new EventHandler(this.EmbedTextures_CheckedChanged);
    this.AcceptButton = this.button1;
    this.AutoScaleDimensions = new SizeF(96f, 96f);
    this.AutoScaleMode = AutoScaleMode.Dpi;
    this.AutoSize = true;
    this.CancelButton = this.button2;
    this.ClientSize = new Size(264, 235);
    this.Controls.Add(this.EmbedTextures);
    this.Controls.Add(this.ExportLights);
    this.Controls.Add(this.ExportNodes);
    this.Controls.Add(this.CollectTextures);
    this.Controls.Add(this.SkipInteriorDetails);
    this.Controls.Add(this.label2);
    this.Controls.Add(this.InsertionPoint);
    this.Controls.Add(this.label1);
    this.Controls.Add(this.button2);
    this.Controls.Add(this.button1);
    this.Controls.Add(this.label3);
    this.FormBorderStyle = FormBorderStyle.FixedDialog;
    this.Icon = (Icon) componentResourceManager.GetObject("$this.Icon");
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.Name = "DialogExporterEx";
    this.ShowInTaskbar = false;
    this.Text = "Lordero LiveSync";
    this.ResumeLayout(false);
    this.PerformLayout();
  }
}
