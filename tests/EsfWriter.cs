/*
 * builds a small ESF image in memory: the magic, two more uints for 0xABCE, a uint offset to the
 * name table, then nodes, array entries and values. Node, Array and Entry push the position of a
 * placeholder end offset, and End pops one and writes the current position there, so the calls
 * must be balanced, innermost first. Save appends the name table and fills in its offset.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace just.ETW.viewers.EsfEditor.Tests
{
//writes small esf files for the tests: nodes are begun and ended, their end offsets filled in at End()
class EsfWriter {
	private MemoryStream ms = new MemoryStream();
	private BinaryWriter w;
	private List<string> names = new List<string>();
	/// <summary>
	/// positions of end offsets still to fill, innermost on top
	/// </summary>
	private Stack<long> ends = new Stack<long>();
	/// <summary>
	/// where Save writes the name table's offset
	/// </summary>
	private long namesOffsetAt;

	public EsfWriter(uint magic) {
		this.w = new BinaryWriter(this.ms);
		this.w.Write(magic);
		if (magic == 0xABCE) {
			this.w.Write(1u);
			this.w.Write(2u);
		}
		this.namesOffsetAt = this.ms.Position;
		this.w.Write(0u);
	}

	public EsfWriter Node(string name) {
		return this.NodeHeader(128, name);
	}

	public EsfWriter Array(string name, uint count) {
		this.NodeHeader(129, name);
		// the entry count comes right after the array's header
		this.w.Write(count);
		return this;
	}

	public EsfWriter Entry() {
		this.ends.Push(this.ms.Position);
		this.w.Write(0u);
		return this;
	}

	public EsfWriter End() {
		long at = this.ends.Pop();
		long end = this.ms.Position;
		this.ms.Position = at;
		// ends are absolute offsets from the start of the file
		this.w.Write((uint)end);
		this.ms.Position = end;
		return this;
	}

	//a value of fixed size: its type byte, then its bytes
	public EsfWriter Raw(EsfParser.ValueType type, byte[] data) {
		this.w.Write((byte)type);
		this.w.Write(data);
		return this;
	}

	public EsfWriter Ascii(string text) {
		this.w.Write((byte)EsfParser.ValueType.Ascii);
		this.w.Write((ushort)text.Length);
		this.w.Write(Encoding.ASCII.GetBytes(text));
		return this;
	}

	public EsfWriter Utf16(string text) {
		this.w.Write((byte)EsfParser.ValueType.UTF16);
		this.w.Write((ushort)text.Length);
		this.w.Write(Encoding.Unicode.GetBytes(text));
		return this;
	}

	public EsfWriter Binary(byte[] data) {
		this.w.Write((byte)EsfParser.ValueType.Binary41);
		// stores the absolute end of the data rather than its length: with the position at 100
		// after the type byte, 3 bytes give 100 + 4 + 3 = 107
		this.w.Write((uint)(this.ms.Position + 4 + data.Length));
		this.w.Write(data);
		return this;
	}

	public void Save(string path) {
		long offset = this.ms.Position;
		// names in first-use order, each as a ushort length followed by its ASCII bytes
		this.w.Write((ushort)this.names.Count);
		foreach (string name in this.names) {
			this.w.Write((ushort)name.Length);
			this.w.Write(Encoding.ASCII.GetBytes(name));
		}
		this.ms.Position = this.namesOffsetAt;
		this.w.Write((uint)offset);
		File.WriteAllBytes(path, this.ms.ToArray());
	}

	private EsfWriter NodeHeader(byte type, string name) {
		if (!this.names.Contains(name)) {
			this.names.Add(name);
		}
		this.w.Write(type);
		// a repeated name reuses its index in the table
		this.w.Write((ushort)this.names.IndexOf(name));
		this.w.Write((byte)0);
		this.ends.Push(this.ms.Position);
		this.w.Write(0u);
		return this;
	}
}
}
