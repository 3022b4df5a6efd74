/*
 * Lets the user pick an asset of the active configuration, where an asset's id is its 1-based
 * position in Program.activeConfig.Assets and 0 means none. The mode filters both the listed
 * assets and the types offered for adding through isListed, and listedIds maps each list row back
 * to its id. Adding builds an asset from a picture file, appends it, and takes the append back
 * when the serialized assets exceed the device's limit. Removing renumbers the ids, so
 * SelectedAssetId is shifted to keep naming the same asset.
 */
using EvriNor.ConfigProvider;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EvriNor.Views
{
    /// <summary>
    /// Lists the active configuration's assets of the kinds the mode names, with a preview, and
    /// adds or removes them. Select and None close it with DialogResult.OK and SelectedAssetId set
    /// (0 for None); closing it otherwise gives DialogResult.Cancel.
    /// </summary>
    public class AssetSelector : Form
    {
        private IContainer components;
        private ListBox listAssets;
        private PictureBox picPreview;
        private ComboBox comboType;
        private Button btnAdd;
        private Button btnRemove;
        private Button btnSelect;
        private Button btnNone;

        /// <summary>
        /// Fixed at construction; isListed reads it to filter both the asset list and the add-type
        /// combo box.
        /// </summary>
        private AssetSelectorMode mode;
        /// <summary>
        /// Asset id (1-based position in Assets) of each list entry, in list order.
        /// </summary>
        private List<ushort> listedIds = new List<ushort>();

        /// <summary>
        /// Starts as the id passed in and is shifted by removals; Select and None set it before
        /// closing.
        /// </summary>
        public ushort SelectedAssetId { get; private set; }

        public AssetSelector(AssetSelectorMode mode, ushort oldAssetId = 0)
        {
            this.mode = mode;
            SelectedAssetId = oldAssetId;
            InitializeComponent();

            foreach (AssetType type in Enum.GetValues(typeof(AssetType)))
            {
                // Free and AsciiFont are never offered for adding, whatever the mode; a mode
                // isListed does not name admits every other type.
                if (type != AssetType.Free && type != AssetType.AsciiFont && isListed(type))
                {
                    comboType.Items.Add(type);
                }
            }
            // Fonts cannot be made from a picture, so a font-only selector has nothing to add.
            if (comboType.Items.Count > 0)
            {
                comboType.SelectedIndex = 0;
            }
            else
            {
                comboType.Enabled = false;
                btnAdd.Enabled = false;
            }

            refreshAssets();
            // Gives -1 when the old id is 0 (ids start at 1) or its asset is filtered out by the
            // mode, and then no row is selected.
            int index = listedIds.IndexOf(oldAssetId);
            if (index >= 0)
            {
                listAssets.SelectedIndex = index;
            }
        }

        private bool isListed(AssetType type)
        {
            switch (mode)
            {
                case AssetSelectorMode.ColorImages:
                    return type == AssetType.Image24Bit || type == AssetType.Image16Bit || type == AssetType.Image8Bit;
                case AssetSelectorMode.Icons:
                    return type == AssetType.ImageBW1Bit;
                case AssetSelectorMode.AllImages:
                    return type == AssetType.Image24Bit || type == AssetType.Image16Bit || type == AssetType.Image8Bit || type == AssetType.ImageBW1Bit;
                case AssetSelectorMode.Fonts:
                    return type == AssetType.AsciiFont;
                default:
                    return true;
            }
        }

        private void refreshAssets()
        {
            listAssets.Items.Clear();
            listedIds.Clear();
            // An asset hidden by the mode still takes its id, so listedIds can skip numbers: in
            // ColorImages mode, with Assets holding a 24-bit image, a font and an 8-bit image,
            // listedIds is [1, 3].
            for (int i = 0; i < Program.activeConfig.Assets.Count; i++)
            {
                AssetStruct asset = Program.activeConfig.Assets[i];
                if (!isListed(asset.Type)) continue;
                listedIds.Add((ushort)(i + 1));
                listAssets.Items.Add(asset.Name + " (" + asset.Type + ", " + asset.Width + " x " + asset.Height + ")");
            }
            picPreview.Image = null;
        }

        private void listAssets_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // The bitmap shown before is disposed before the preview changes; with no row selected
            // (-1) the preview stays empty.
            picPreview.Image?.Dispose();
            picPreview.Image = null;
            if (listAssets.SelectedIndex < 0) return;

            // A font shows toBitmap's sample line.
            picPreview.Image = AssetStruct.getAssetById(listedIds[listAssets.SelectedIndex])!.toBitmap();
        }

        private void btnAdd_Click(object? sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Pictures|*.png;*.bmp;*.jpg;*.jpeg;*.gif|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                addImage(dialog.FileName);
            }
        }

        /// <summary>
        /// Adds the picture as an asset of the type chosen in the combo box. The size limit counts
        /// the whole asset file as AssetStruct.getBytes writes it.
        /// </summary>
        private void addImage(string path)
        {
            AssetStruct asset;
            try
            {
                // The picture is only needed while createAsset converts it, so the bitmap is
                // disposed right after; a file the Bitmap constructor cannot read as a picture
                // raises the ArgumentException caught below.
                using (Bitmap bmp = new Bitmap(path))
                {
                    asset = AssetStruct.createAsset(bmp, (AssetType)comboType.SelectedItem, Path.GetFileNameWithoutExtension(path));
                }
            }
            catch (ArgumentException)
            {
                MessageBox.Show("Not a picture: " + path, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Appended before measuring so getBytes counts the whole set with the new asset; on
            // overflow it is the last element, so removing the last index takes back exactly that
            // one.
            Program.activeConfig.Assets.Add(asset);
            int size = AssetStruct.getBytes(Program.activeConfig).Length;
            if (size > Program.activeConfig.getMaxAssetSize())
            {
                Program.activeConfig.Assets.RemoveAt(Program.activeConfig.Assets.Count - 1);
                MessageBox.Show("The assets would take " + size + " bytes, more than the " + Program.activeConfig.getMaxAssetSize() + " bytes this device holds.", "Asset too large", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            refreshAssets();
            // The combo box only holds types isListed admits, so the new asset, last in Assets, is
            // also the last list row.
            listAssets.SelectedIndex = listAssets.Items.Count - 1;
        }

        private void btnRemove_Click(object? sender, EventArgs e)
        {
            if (listAssets.SelectedIndex < 0) return;
            ushort assetId = listedIds[listAssets.SelectedIndex];

            // The elements are told first: they clear this id and move the higher ids down one,
            // which matches the list once the asset has left it.
            Program.activeConfig.assetRemoved(assetId);
            // Ids are 1-based, so id n sits at index n - 1.
            Program.activeConfig.Assets.RemoveAt(assetId - 1);
            // Keeps SelectedAssetId on the same asset: removing id 2 turns a selected 4 into 3,
            // and removing the selected asset itself resets it to 0.
            if (SelectedAssetId == assetId)
            {
                SelectedAssetId = 0;
            }
            else if (SelectedAssetId > assetId)
            {
                SelectedAssetId--;
            }
            refreshAssets();
        }

        private void btnSelect_Click(object? sender, EventArgs e)
        {
            // Without a row selected the button does nothing and the dialog stays open.
            if (listAssets.SelectedIndex < 0) return;
            SelectedAssetId = listedIds[listAssets.SelectedIndex];
            // Setting DialogResult on a modal form closes it with that result.
            DialogResult = DialogResult.OK;
        }

        private void btnNone_Click(object? sender, EventArgs e)
        {
            SelectedAssetId = 0;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            listAssets = new ListBox();
            picPreview = new PictureBox();
            comboType = new ComboBox();
            btnAdd = new Button();
            btnRemove = new Button();
            btnSelect = new Button();
            btnNone = new Button();
            ((ISupportInitialize)picPreview).BeginInit();
            SuspendLayout();
            // 
            // listAssets
            // 
            listAssets.Location = new Point(12, 12);
            listAssets.Name = "listAssets";
            listAssets.Size = new Size(260, 289);
            listAssets.TabIndex = 0;
            listAssets.SelectedIndexChanged += listAssets_SelectedIndexChanged;
            // 
            // picPreview
            // 
            picPreview.BackColor = Color.DimGray;
            picPreview.BorderStyle = BorderStyle.FixedSingle;
            picPreview.Location = new Point(284, 12);
            picPreview.Name = "picPreview";
            picPreview.Size = new Size(320, 240);
            picPreview.SizeMode = PictureBoxSizeMode.Zoom;
            picPreview.TabIndex = 1;
            picPreview.TabStop = false;
            // 
            // comboType
            // 
            comboType.DropDownStyle = ComboBoxStyle.DropDownList;
            comboType.Location = new Point(284, 266);
            comboType.Name = "comboType";
            comboType.Size = new Size(150, 23);
            comboType.TabIndex = 2;
            // 
            // btnAdd
            // 
            btnAdd.Location = new Point(444, 264);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(160, 27);
            btnAdd.TabIndex = 3;
            btnAdd.Text = "Add image...";
            btnAdd.Click += btnAdd_Click;
            // 
            // btnRemove
            // 
            btnRemove.Location = new Point(12, 312);
            btnRemove.Name = "btnRemove";
            btnRemove.Size = new Size(100, 27);
            btnRemove.TabIndex = 4;
            btnRemove.Text = "Remove";
            btnRemove.Click += btnRemove_Click;
            // 
            // btnSelect
            // 
            btnSelect.Location = new Point(394, 312);
            btnSelect.Name = "btnSelect";
            btnSelect.Size = new Size(100, 27);
            btnSelect.TabIndex = 5;
            btnSelect.Text = "Select";
            btnSelect.Click += btnSelect_Click;
            // 
            // btnNone
            // 
            btnNone.Location = new Point(504, 312);
            btnNone.Name = "btnNone";
            btnNone.Size = new Size(100, 27);
            btnNone.TabIndex = 6;
            btnNone.Text = "None";
            btnNone.Click += btnNone_Click;
            // 
            // AssetSelector
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(616, 351);
            Controls.Add(listAssets);
            Controls.Add(picPreview);
            Controls.Add(comboType);
            Controls.Add(btnAdd);
            Controls.Add(btnRemove);
            Controls.Add(btnSelect);
            Controls.Add(btnNone);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AssetSelector";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Assets";
            ((ISupportInitialize)picPreview).EndInit();
            ResumeLayout(false);
        }
    }
}
