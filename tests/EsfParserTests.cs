/*
 * tests EsfParser against small files built with EsfWriter. Each test instance writes the sample
 * to a temp file, and Open records every parser so Dispose can close them before the temp files
 * are deleted. The helpers walk from the root to its children and to the array entries, always
 * calling GetChildren on a node before GetValues, as the window does. The tests cover both header
 * magics, an unknown magic, parsing and changing values, undo, in-place and rewriting saves, Save
 * As, and deleting, undeleting and copying nodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;
using Node = just.ETW.viewers.EsfEditor.EsfParser.Node;
using Value = just.ETW.viewers.EsfEditor.EsfParser.Value;
using T = just.ETW.viewers.EsfEditor.EsfParser.ValueType;

namespace just.ETW.viewers.EsfEditor.Tests
{
public class EsfParserTests : IDisposable {
	/// <summary>
	/// holds the sample written with magic 0xABCD; other is for files a test writes itself or for
	/// Save As targets
	/// </summary>
	private string path = Path.GetTempFileName();
	private string other = Path.GetTempFileName();
	private List<EsfParser> opened = new List<EsfParser>();

	public EsfParserTests() {
		// xunit makes a new instance for each test, so each test starts from an unchanged sample
		Sample(0xABCD).Save(this.path);
	}

	public void Dispose() {
		foreach (EsfParser parser in this.opened) {
			parser.Close();
		}
		File.Delete(this.path);
		File.Delete(this.other);
	}

	//root: a value of each type, a single node "child" and an array "items" of two entries
	private static EsfWriter Sample(uint magic) {
		// tests index the root's values by position: 0 is the Int 42, 1 "hello", 2 "wide", 10 the
		// FloatPoint and 11 the Binary41
		return new EsfWriter(magic).Node("root")
			.Raw(T.Int, BitConverter.GetBytes(42))
			.Ascii("hello")
			.Utf16("wide")
			.Raw(T.Boolean, new byte[] { 1 })
			.Raw(T.Byte, new byte[] { 5 })
			.Raw(T.Short, BitConverter.GetBytes((short)-3))
			.Raw(T.UInt, BitConverter.GetBytes(7u))
			.Raw(T.UInt16, BitConverter.GetBytes((ushort)8))
			.Raw(T.UShort, BitConverter.GetBytes((ushort)9))
			.Raw(T.Float, BitConverter.GetBytes(1.5f))
			.Raw(T.FloatPoint, BitConverter.GetBytes(1f).Concat(BitConverter.GetBytes(2f)).ToArray())
			.Binary(new byte[] { 1, 2, 3 })
			.Node("child").Ascii("inner").Binary(new byte[] { 4, 5 }).End()
			.Array("items", 2)
				.Entry().Raw(T.Int, BitConverter.GetBytes(1)).Ascii("a").End()
				.Entry().Raw(T.Int, BitConverter.GetBytes(2)).Ascii("b").End()
			.End()
		.End();
	}

	private EsfParser Open(string file) {
		EsfParser parser = new EsfParser(file);
		this.opened.Add(parser);
		return parser;
	}

	//the root's child nodes, parsed as the window does when the root is expanded
	private static List<Node> Children(EsfParser parser) {
		// GetChildren() with no node gives the top-level nodes, whose first is "root"
		return parser.GetChildren(parser.GetChildren()[0]);
	}

	private static List<Value> RootValues(EsfParser parser) {
		Node root = parser.GetChildren()[0];
		parser.GetChildren(root);
		return parser.GetValues(root);
	}

	private static List<Node> Entries(EsfParser parser) {
		// index 1 is "items", index 0 is "child"
		return parser.GetChildren(Children(parser)[1]);
	}

	//the first value of each entry of "items"
	private static int[] EntryIds(EsfParser parser) {
		return Entries(parser).Select(entry => {
			parser.GetChildren(entry);
			// each entry's first value is its Int id, 1 and 2 in the sample
			return (int)parser.GetValues(entry)[0].value;
		}).ToArray();
	}

	private static BackgroundWorker Worker(List<int> progress) {
		BackgroundWorker bw = new BackgroundWorker();
		bw.WorkerReportsProgress = true;
		// collects each percentage the parser reports while saving
		bw.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
		return bw;
	}

	[Theory]
	[InlineData(0xABCDu)]
	[InlineData(0xABCEu)]
	public void OpensAndBrowsesNodesAndValues(uint magic) {
		// 0xABCE makes EsfWriter put two more uints after the magic, so both header layouts are
		// read
		Sample(magic).Save(this.other);
		EsfParser parser = this.Open(this.other);

		List<Node> roots = parser.GetChildren();
		Assert.Equal("root", Assert.Single(roots).name);
		Assert.Empty(parser.GetValues(null));

		List<Node> children = parser.GetChildren(roots[0]);
		Assert.Equal(new[] { "child", "items" }, children.Select(node => node.name));
		Assert.Equal("root\\child", children[0].getPath());
		// a second GetChildren on a parsed node returns nothing
		Assert.Empty(parser.GetChildren(roots[0]));

		List<Value> values = parser.GetValues(roots[0]);
		Assert.Equal("Int Ascii UTF16 Boolean Byte Short UInt UInt16 UShort Float FloatPoint Binary41", string.Join(" ", values.Select(value => value.type)));
		Assert.Equal(new object[] { 42, "hello", "wide", true, (byte)5, (short)-3, 7u, (ushort)8, (ushort)9, 1.5f }, values.Take(10).Select(value => value.value));
		Assert.Equal("1;2", values[10].value.ToString());
		Assert.Equal(new byte[] { 1, 2, 3 }, values[11].value);

		parser.GetChildren(children[0]);
		Assert.Equal("inner", parser.GetValues(children[0])[0].value);
		List<Node> entries = parser.GetChildren(children[1]);
		Assert.Equal(new[] { "items", "items" }, entries.Select(node => node.name));
		// the array node holds no values of its own; its entries carry the array's name
		Assert.Empty(parser.GetValues(children[1]));
		parser.GetChildren(entries[1]);
		Assert.Equal(new object[] { 2, "b" }, parser.GetValues(entries[1]).Select(value => value.value));
	}

	[Fact]
	public void RejectsAnUnknownMagic() {
		// the magic bytes match neither of the two supported values
		File.WriteAllBytes(this.other, new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 });
		Exception e = Assert.Throws<Exception>(() => this.Open(this.other));
		Assert.Equal("Unsupported ESF type", e.Message);
	}

	[Fact]
	public void ChangesAValueOnlyFromTextItsTypeTakes() {
		EsfParser parser = this.Open(this.path);
		List<Value> values = RootValues(parser);

		// rejected in turn: empty text, a word for an Int, one number for a two-part FloatPoint, a
		// non-ASCII character for Ascii, and text for Binary41; none of them counts as a change
		Assert.False(parser.ChangeValue("", values[0]));
		Assert.False(parser.ChangeValue("forty", values[0]));
		Assert.False(parser.ChangeValue("3", values[10]));
		Assert.False(parser.ChangeValue("h\u00e9llo", values[1]));
		Assert.False(parser.ChangeValue("01", values[11]));
		Assert.False(parser.hasChanges());
		Assert.Equal(42, values[0].value);

		Assert.True(parser.ChangeValue("44", values[0]));
		Assert.True(parser.ChangeValue("3;4", values[10]));
		Assert.True(parser.hasChanges());
		Assert.Equal(44, values[0].value);
		Assert.Equal("3;4", values[10].value.ToString());
	}

	[Fact]
	public void UndoRestoresAValueAndALaterChangeIsSaved() {
		EsfParser parser = this.Open(this.path);
		Value number = RootValues(parser)[0];

		parser.ChangeValue("44", number);
		// undoing back to the original also clears hasChanges
		parser.UndoChangeValue(number);
		Assert.Equal(42, number.value);
		Assert.False(parser.hasChanges());

		parser.ChangeValue("45", number);
		Assert.True(parser.hasChanges());
		parser.Save(Worker(new List<int>()));
		parser.Close();

		Assert.Equal(45, RootValues(this.Open(this.path))[0].value);
	}

	[Fact]
	public void SavesASameSizeChangeInPlace() {
		long length = new FileInfo(this.path).Length;
		EsfParser parser = this.Open(this.path);
		List<Value> values = RootValues(parser);

		parser.ChangeValue("jello", values[1]);
		// "jello" keeps five characters and "3;4" keeps two floats, so the file length must not
		// change
		parser.ChangeValue("3;4", values[10]);
		parser.Save(Worker(new List<int>()));
		Assert.False(parser.hasChanges());
		parser.Close();

		values = RootValues(this.Open(this.path));
		Assert.Equal("jello", values[1].value);
		Assert.Equal("3;4", values[10].value.ToString());
		Assert.Equal(length, new FileInfo(this.path).Length);
	}

	[Fact]
	public void SaveRewritesTheFileWhenAStringChangesLength() {
		EsfParser parser = this.Open(this.path);
		// "child" is listed but not parsed; its parent, root, is
		Node unread = Children(parser)[0];
		List<Value> values = parser.GetValues(unread.parent);
		parser.ChangeValue("hello world", values[1]);
		List<int> progress = new List<int>();
		// the longer string forces a rewrite of the file
		parser.Save(Worker(progress));

		//the open parser follows the new layout: a node read now and a value read before
		parser.GetChildren(unread);
		// after the rewrite, a node parsed only now and a value read before the save must both
		// still be edited correctly
		parser.ChangeValue("outer", parser.GetValues(unread)[0]);
		parser.ChangeValue("wade", values[2]);
		parser.Save(Worker(progress));
		parser.Close();

		Assert.NotEmpty(progress);
		parser = this.Open(this.path);
		Node child = Children(parser)[0];
		values = parser.GetValues(child.parent);
		Assert.Equal(new object[] { 42, "hello world", "wade" }, values.Take(3).Select(value => value.value));
		Assert.Equal(new byte[] { 1, 2, 3 }, values[11].value);
		parser.GetChildren(child);
		// the Binary41 value stores an absolute end offset, which the rewrite has to move
		Assert.Equal(new object[] { "outer", new byte[] { 4, 5 } }, parser.GetValues(child).Select(value => value.value));
		parser.Close();
		Assert.Equal(new[] { 1, 2 }, EntryIds(this.Open(this.path)));
	}

	[Fact]
	public void SaveAsWritesTheNewFileAndLaterSavesGoThere() {
		EsfParser parser = this.Open(this.path);
		List<Value> values = RootValues(parser);
		parser.ChangeValue("44", values[0]);
		parser.SaveAs(this.other, Worker(new List<int>()));

		//later saves go to the new file, and a save as copies what a save before it wrote
		parser.ChangeValue("hello world", values[1]);
		parser.Save(Worker(new List<int>()));
		parser.ChangeValue("45", values[0]);
		parser.Save(Worker(new List<int>()));
		string third = this.other + ".esf";
		parser.SaveAs(third, Worker(new List<int>()));
		parser.Close();

		// Save As leaves the file it copied from as it was
		Assert.Equal(new object[] { 42, "hello" }, RootValues(this.Open(this.path)).Take(2).Select(value => value.value));
		Assert.Equal(new object[] { 45, "hello world" }, RootValues(this.Open(this.other)).Take(2).Select(value => value.value));
		Assert.Equal(new object[] { 45, "hello world" }, RootValues(this.Open(third)).Take(2).Select(value => value.value));
		File.Delete(third);
	}

	[Fact]
	public void DeletesAndUndeletesArrayEntries() {
		EsfParser parser = this.Open(this.path);
		List<Node> entries = Entries(parser);

		entries[0].Delete();
		entries[1].Delete();
		// only the second deletion is undone, so the saved array keeps just id 2
		entries[1].UnDelete();
		Assert.True(parser.hasChanges());
		parser.Save(Worker(new List<int>()));
		parser.Close();

		Assert.Equal(new[] { 2 }, EntryIds(this.Open(this.path)));
	}

	[Fact]
	public void DeletesANodeAndThenAWholeArray() {
		EsfParser parser = this.Open(this.path);
		Children(parser)[0].Delete();
		parser.Save(Worker(new List<int>()));
		parser.Close();

		parser = this.Open(this.path);
		List<Node> children = Children(parser);
		Assert.Equal(new[] { "items" }, children.Select(node => node.name));
		children[0].Delete();
		parser.Save(Worker(new List<int>()));
		parser.Close();

		parser = this.Open(this.path);
		Assert.Empty(Children(parser));
		// deleting both child nodes leaves the root's 12 values untouched
		Assert.Equal(12, parser.GetValues(parser.GetChildren()[0]).Count);
	}

	[Fact]
	public void CopiesArrayEntriesAndUndoesACopy() {
		EsfParser parser = this.Open(this.path);
		List<Node> children = Children(parser);
		Node items = children[1];
		List<Node> entries = parser.GetChildren(items);

		// only array entries can be copied
		Assert.Throws<NotImplementedException>(() => children[0].Copy(items, 0));
		Node copy = entries[0].Copy(items, 1);
		Assert.True(copy.isNew > 0);
		// index 3 lies past the copy already at 1; undoing it leaves one copy, so the ids saved
		// are 1, 1, 2
		entries[1].Copy(items, 3).UndoCopy();
		parser.Save(Worker(new List<int>()));
		parser.Close();

		Assert.Equal(new[] { 1, 1, 2 }, EntryIds(this.Open(this.path)));
	}
}
}
