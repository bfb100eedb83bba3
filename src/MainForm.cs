/*
 * opens one ESF file through an EsfParser and lets the user edit it: the tree on the left is
 * filled lazily, when a node is expanded or selected, and the list on the right shows the selected
 * node's values for in-place editing. The node and value commands call the parser's node and value
 * methods and then regrey, insert or remove tree items to match. Saving runs the parser's Save or
 * SaveAs on a BackgroundWorker with the menu disabled, and when it finishes the saved file is
 * loaded again. All handlers share the parser field, and LoadFile is the only place that replaces
 * it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace just.ETW.viewers.EsfEditor
{
//the main window: the tree of nodes on the left, the values of the selected node on the right
class MainForm : Form {
	/// <summary>
	/// null while no file is open or opening failed; the tree items' Tags and the list items' Tags
	/// point into this parser's nodes and values
	/// </summary>
	private EsfParser parser;
	private string filename;
	/// <summary>
	/// null means save in place; OnSaved reads it after the worker ends to pick the file to reload
	/// </summary>
	private string saveTarget;
	private MenuStrip menu = new MenuStrip();
	/// <summary>
	/// kept so LoadFile can disable Save when nothing is open or the parser is read-only
	/// </summary>
	private ToolStripMenuItem saveItem;
	private TreeView tree = new TreeView();
	private ListView list = new ListView();
	private ToolStripStatusLabel pathLabel = new ToolStripStatusLabel();
	private ToolStripProgressBar progress = new ToolStripProgressBar();
	/// <summary>
	/// IsBusy stops a second save and stops the window from closing while a save runs
	/// </summary>
	private BackgroundWorker worker = new BackgroundWorker();
	private const string filter = "ESF files (*.esf)|*.esf|All files (*.*)|*.*";

	public MainForm(string filename) {
		this.Text = "EsfEditor";
		this.Size = new Size(900, 600);

		ToolStripMenuItem file = new ToolStripMenuItem("&File");
		file.DropDownItems.Add("&Open...", null, this.OnOpen);
		this.saveItem = new ToolStripMenuItem("&Save", null, (sender, e) => this.StartSave(null));
		file.DropDownItems.Add(this.saveItem);
		file.DropDownItems.Add("Save &As...", null, this.OnSaveAs);
		file.DropDownItems.Add("E&xit", null, (sender, e) => this.Close());
		ToolStripMenuItem node = new ToolStripMenuItem("&Node");
		node.DropDownItems.Add("&Delete", null, this.OnDelete);
		node.DropDownItems.Add("&Undelete", null, this.OnUnDelete);
		node.DropDownItems.Add("&Copy", null, this.OnCopy);
		node.DropDownItems.Add("Undo c&opy", null, this.OnUndoCopy);
		ToolStripMenuItem value = new ToolStripMenuItem("&Value");
		value.DropDownItems.Add("&Edit", null, this.OnEdit);
		value.DropDownItems.Add("&Undo change", null, this.OnUndoChange);
		this.menu.Items.AddRange(new ToolStripItem[] { file, node, value });

		this.tree.Dock = DockStyle.Left;
		this.tree.Width = 300;
		this.tree.HideSelection = false;
		// the first expand replaces the placeholder child that MakeTreeNode adds with the parsed
		// children
		this.tree.BeforeExpand += (sender, e) => this.Expand(e.Node);
		this.tree.AfterSelect += this.OnSelect;

		this.list.Dock = DockStyle.Fill;
		this.list.View = View.Details;
		this.list.FullRowSelect = true;
		this.list.LabelEdit = true;
		this.list.Columns.Add("Value", 350);
		this.list.Columns.Add("Type", 120);
		this.list.AfterLabelEdit += this.OnValueEdited;

		StatusStrip status = new StatusStrip();
		this.pathLabel.Spring = true;
		this.pathLabel.TextAlign = ContentAlignment.MiddleLeft;
		status.Items.AddRange(new ToolStripItem[] { this.pathLabel, this.progress });

		this.worker.WorkerReportsProgress = true;
		this.worker.DoWork += this.Save;
		// clamped because a ToolStripProgressBar throws when Value exceeds its Maximum, which is
		// 100 by default
		this.worker.ProgressChanged += (sender, e) => this.progress.Value = Math.Min(e.ProgressPercentage, 100);
		this.worker.RunWorkerCompleted += this.OnSaved;

		// docking is laid out from the last control added to the first, so the menu and status
		// strip take their edges first, then the tree and splitter, and the list fills what is
		// left
		this.Controls.Add(this.list);
		this.Controls.Add(new Splitter() { Dock = DockStyle.Left });
		this.Controls.Add(this.tree);
		this.Controls.Add(status);
		this.Controls.Add(this.menu);
		this.MainMenuStrip = this.menu;

		// Program passes null when there is no argument, which leaves an empty window
		this.LoadFile(filename);
	}

	//closes the open file and opens the given one afresh, rebuilding the tree
	private void LoadFile(string filename) {
		if (this.parser != null) {
			this.parser.Close();
			this.parser = null;
		}
		// cleared with the parser, since the items' Tags refer to the old file's nodes and values
		this.tree.Nodes.Clear();
		this.list.Items.Clear();
		this.pathLabel.Text = "";
		this.filename = filename;

		if (filename != null) {
			try {
				this.parser = new EsfParser(filename);
				foreach (EsfParser.Node root in this.parser.GetChildren()) {
					this.tree.Nodes.Add(this.MakeTreeNode(root));
				}
			} catch (Exception e) {
				// a file that fails to open leaves the window as if null had been given; the title
				// and Save item below follow from that
				this.parser = null;
				this.filename = null;
				MessageBox.Show(this, e.Message, "Can't open " + filename, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		// e.g. "EsfEditor - a.esf (read-only)", or just "EsfEditor" with nothing open
		this.Text = "EsfEditor" + (this.filename != null ? " - " + this.filename : "") + (this.parser != null && this.parser.readOnly ? " (read-only)" : "");
		this.saveItem.Enabled = this.parser != null && !this.parser.readOnly;
	}

	//asks before unsaved changes are dropped
	private bool MayDropChanges() {
		if (this.parser == null || !this.parser.hasChanges()) {
			return true;
		}
		return MessageBox.Show(this, "Drop the unsaved changes?", "EsfEditor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
	}

	protected override void OnFormClosing(FormClosingEventArgs e) {
		// the window stays open if a save is running or the user answers No
		if (this.worker.IsBusy || !this.MayDropChanges()) {
			e.Cancel = true;
			return;
		}
		if (this.parser != null) {
			this.parser.Close();
		}
		base.OnFormClosing(e);
	}

	private void OnOpen(object sender, EventArgs e) {
		if (!this.MayDropChanges()) {
			return;
		}
		using (OpenFileDialog dialog = new OpenFileDialog()) {
			dialog.Filter = filter;
			if (dialog.ShowDialog(this) == DialogResult.OK) {
				// LoadFile drops the old parser without asking, so MayDropChanges must come first
				this.LoadFile(dialog.FileName);
			}
		}
	}

	private void OnSaveAs(object sender, EventArgs e) {
		if (this.parser == null) {
			return;
		}
		using (SaveFileDialog dialog = new SaveFileDialog()) {
			dialog.Filter = filter;
			if (dialog.ShowDialog(this) == DialogResult.OK) {
				this.StartSave(dialog.FileName);
			}
		}
	}

	//saves in place when target is null, else as the target
	private void StartSave(string target) {
		// ignored while saving, so saveTarget cannot change under the running worker
		if (this.parser == null || this.worker.IsBusy) {
			return;
		}
		this.saveTarget = target;
		// stays disabled until OnSaved, so no edit or second save starts mid-save
		this.menu.Enabled = false;
		this.worker.RunWorkerAsync();
	}

	/// <summary>
	/// runs on the worker thread; an exception thrown here reaches OnSaved as e.Error
	/// </summary>
	private void Save(object sender, DoWorkEventArgs e) {
		if (this.saveTarget == null) {
			this.parser.Save(this.worker);
		} else {
			this.parser.SaveAs(this.saveTarget, this.worker);
		}
	}

	//the saved file is opened afresh, so deleted nodes leave the tree
	private void OnSaved(object sender, RunWorkerCompletedEventArgs e) {
		this.menu.Enabled = true;
		this.progress.Value = 0;
		// on failure the open parser and tree are kept as they are
		if (e.Error != null) {
			MessageBox.Show(this, e.Error.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		// after a Save As the new file becomes the open one
		this.LoadFile(this.saveTarget != null ? this.saveTarget : this.filename);
	}

	private TreeNode MakeTreeNode(EsfParser.Node node) {
		// Tag links the item to its parser node; Expand, OnSelect and the node commands read it
		// back
		TreeNode treeNode = new TreeNode(node.name);
		treeNode.Tag = node;
		if (!node.beenParsed) {
			//placeholder, so the expand sign shows until the node is parsed
			treeNode.Nodes.Add(new TreeNode());
		}
		this.ShowDeleted(treeNode);
		return treeNode;
	}

	//greys deleted nodes, down the tree
	private void ShowDeleted(TreeNode treeNode) {
		// the placeholder child has no Tag and is skipped
		EsfParser.Node node = treeNode.Tag as EsfParser.Node;
		if (node == null) {
			return;
		}
		treeNode.ForeColor = node.isDeleted > 0 ? SystemColors.GrayText : SystemColors.WindowText;
		foreach (TreeNode child in treeNode.Nodes) {
			this.ShowDeleted(child);
		}
	}

	//GetChildren parses the node and gives nothing when called again, so it is called once a node
	private void Expand(TreeNode treeNode) {
		EsfParser.Node node = (EsfParser.Node)treeNode.Tag;
		if (node.beenParsed) {
			return;
		}
		// removes the placeholder before the real children are added
		treeNode.Nodes.Clear();
		foreach (EsfParser.Node child in this.parser.GetChildren(node)) {
			treeNode.Nodes.Add(this.MakeTreeNode(child));
		}
	}

	private void OnSelect(object sender, TreeViewEventArgs e) {
		EsfParser.Node node = (EsfParser.Node)e.Node.Tag;
		// the node is parsed before its values are listed, the same order the tests keep
		this.Expand(e.Node);
		this.pathLabel.Text = node.getPath();

		this.list.BeginUpdate();
		this.list.Items.Clear();
		foreach (EsfParser.Value value in this.parser.GetValues(node)) {
			ListViewItem item = new ListViewItem(Show(value));
			item.SubItems.Add(value.type.ToString());
			item.Tag = value;
			this.list.Items.Add(item);
		}
		this.list.EndUpdate();
	}

	/// <summary>
	/// byte arrays become hex pairs, {1, 2, 3} giving "01 02 03"; other values use ToString, so a
	/// FloatPoint of 1 and 2 shows as "1;2"
	/// </summary>
	private static string Show(EsfParser.Value value) {
		byte[] data = value.value as byte[];
		if (data != null) {
			return BitConverter.ToString(data).Replace('-', ' ');
		}
		return value.value.ToString();
	}

	private void OnEdit(object sender, EventArgs e) {
		if (this.list.SelectedItems.Count > 0) {
			this.list.SelectedItems[0].BeginEdit();
		}
	}

	private void OnValueEdited(object sender, LabelEditEventArgs e) {
		// a null label means the edit was cancelled or left unchanged
		if (e.Label == null) {
			return;
		}
		ListViewItem item = this.list.Items[e.Item];
		EsfParser.Value value = (EsfParser.Value)item.Tag;
		// the typed text is never kept as the label; on success it is rebuilt from the stored
		// value, so the list shows what the parser holds
		e.CancelEdit = true;
		// false when the text doesn't fit the type, e.g. "forty" for an Int
		if (this.parser.ChangeValue(e.Label, value)) {
			item.Text = Show(value);
		} else {
			MessageBox.Show(this, "The value \"" + e.Label + "\" was not accepted as " + value.type + ".", "EsfEditor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void OnUndoChange(object sender, EventArgs e) {
		if (this.list.SelectedItems.Count > 0) {
			ListViewItem item = this.list.SelectedItems[0];
			EsfParser.Value value = (EsfParser.Value)item.Tag;
			this.parser.UndoChangeValue(value);
			item.Text = Show(value);
		}
	}

	private EsfParser.Node SelectedNode() {
		return this.tree.SelectedNode != null ? (EsfParser.Node)this.tree.SelectedNode.Tag : null;
	}

	//the root is kept: a file without it can't be read
	private void OnDelete(object sender, EventArgs e) {
		EsfParser.Node node = this.SelectedNode();
		// a node that is already deleted is not deleted again
		if (node != null && node.parent != null && node.isDeleted == 0) {
			node.Delete();
			this.ShowDeleted(this.tree.SelectedNode);
		}
	}

	//only a node deleted itself, not one within a deleted node
	private void OnUnDelete(object sender, EventArgs e) {
		EsfParser.Node node = this.SelectedNode();
		if (node != null && node.isDeleted > 0 && (node.parent == null || node.parent.isDeleted == 0)) {
			node.UnDelete();
			this.ShowDeleted(this.tree.SelectedNode);
		}
	}

	private void OnCopy(object sender, EventArgs e) {
		EsfParser.Node node = this.SelectedNode();
		if (node == null) {
			return;
		}
		TreeNode treeNode = this.tree.SelectedNode;
		try {
			// the copy goes right after the original in both the parser and the tree; copying a
			// node that isn't an array entry throws NotImplementedException, shown as a notice
			EsfParser.Node copy = node.Copy(node.parent, treeNode.Index + 1);
			treeNode.Parent.Nodes.Insert(treeNode.Index + 1, this.MakeTreeNode(copy));
		} catch (NotImplementedException ex) {
			MessageBox.Show(this, ex.Message, "EsfEditor", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}

	//only a copied entry, not an entry within a copy
	private void OnUndoCopy(object sender, EventArgs e) {
		EsfParser.Node node = this.SelectedNode();
		if (node != null && node.parent != null && node.isNew > node.parent.isNew) {
			node.UndoCopy();
			// only this item is removed, so the rest of the tree keeps its expanded state
			this.tree.SelectedNode.Remove();
		}
	}
}
}
