/*
 * Reads and edits a binary file laid out as a tree of typed values and named nodes. The
 * constructor reads the header and the node name table, then reads only the root node's header; a
 * node's contents are parsed the first time GetChildren is called for it. ChangeValue edits
 * values, and Delete and Copy change nodes; these and their undo methods keep counters
 * (containsChanges, treeContainsChanges, isNew, isDeleted) on the nodes up the parent chain. Save
 * patches changed values in place through QuickSave when no size changed, and otherwise rewrites
 * the whole file through SlowSave, streaming unparsed subtrees with SaveUnparsedPart. All nested
 * classes share the outer reader r and writer w, so each parse or save step depends on the stream
 * position the previous step left.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;

namespace just.ETW.viewers.EsfEditor
{
/// <summary>
/// Owns the file stream, the reader, the writer and the name table; the nested value and node
/// classes reach them through their outer reference and all move the same stream positions.
/// </summary>
class EsfParser {

	//Original values are kept for undo, since doing the reverse on a string can result in a wrong string
	//value is the same if old value not present
	public class Value {
		/// <summary>
		/// Gives access to the shared reader, writer and nodeNames of the parser that created this
		/// value.
		/// </summary>
		protected EsfParser outer;

		public EsfParser.ValueType type;
		/// <summary>
		/// Boxed payload whose runtime type must match type (string for Ascii and UTF16, byte[] for
		/// the binary types, FloatPoint and so on), because the save methods cast it directly.
		/// </summary>
		public Object value;
		/// <summary>
		/// Absolute position of the type byte in the file currently open, except for MultiNode
		/// entries, where it is the position of the entry's end field; SlowSave moves it to the
		/// position in the new file.
		/// </summary>
		public uint offset;
		public Node parent;
		/// <summary>
		/// isNew and isDeleted are counters, not flags: nested deletes or inserts each add one, and
		/// child nodes parsed later copy their parent's counts.
		/// </summary>
		public int isNew = 0;
		public int isDeleted = 0;
		/// <summary>
		/// Non-null only while the value differs from what is on disk; ChangeValue sets it on the
		/// first edit and both save methods clear it.
		/// </summary>
		public Object originalValue = null;

		//the caller needs to make sure that this Value exists in the original filestror
		//the caller also needs to make sure that he doesn't try to save sub-nodes of inserted nodes
		public virtual void QuickSave() {
			// Only edited values are written, so unchanged bytes in the file stay as they are.
			if (this.originalValue != null) {
				this.originalValue = null;
				// The payload starts one byte after offset, past the type byte; the bytes are
				// overwritten in place, so the payload must keep the size it has in the file.
				this.outer.w.BaseStream.Seek(this.offset + 1, SeekOrigin.Begin);

				switch (this.type) {
					case EsfParser.ValueType.Ascii:
						// Keeps the stored 2-byte length and overwrites only the characters. This
						// works because HasSizeChanged sends any change of length to SlowSave; for
						// example, a 5-character string replaced by 5 other characters is written
						// as 5 bytes starting at offset+3.
						this.outer.w.Seek(2, SeekOrigin.Current);
						this.outer.w.Write(Encoding.ASCII.GetBytes((string)this.value));
						break;
					case  EsfParser.ValueType.UTF16:
						this.outer.w.Seek(2, SeekOrigin.Current);
						this.outer.w.Write(Encoding.Unicode.GetBytes((string)this.value));
						break;
					case EsfParser.ValueType.Binary4D:
					case EsfParser.ValueType.Binary4C:
					case EsfParser.ValueType.Binary4B:
					case EsfParser.ValueType.Binary4A:
					case EsfParser.ValueType.Binary49:
					case EsfParser.ValueType.Binary48:
					case EsfParser.ValueType.Binary47:
					case EsfParser.ValueType.Binary46:
					case EsfParser.ValueType.Binary45:
					case EsfParser.ValueType.Binary44:
					case EsfParser.ValueType.Binary43:
					case EsfParser.ValueType.Binary42:
					case EsfParser.ValueType.Binary41:
						// Skips the 4-byte absolute end offset in front of the binary data, then
						// overwrites the data in place.
						this.outer.w.Seek(4, SeekOrigin.Current);
						this.outer.w.Write((byte[])this.value);
						break;
					case EsfParser.ValueType.Boolean:
						// Fixed-width types are written directly at offset+1, with the same width
						// that ValueParser read.
						this.outer.w.Write((bool)this.value);
						break;
					case EsfParser.ValueType.Byte:
						this.outer.w.Write((byte)this.value);
						break;
					case EsfParser.ValueType.Float:
						this.outer.w.Write((float)this.value);
						break;
					case EsfParser.ValueType.FloatPoint:
						this.outer.w.Write(((EsfParser.FloatPoint)this.value).x);
						this.outer.w.Write(((EsfParser.FloatPoint)this.value).y);
						break;
					case EsfParser.ValueType.Int:
						this.outer.w.Write((int)this.value);
						break;
					case EsfParser.ValueType.MultiNodes:
						// SingleNode and MultiNodes values are created as node objects with their
						// own QuickSave override, so a plain Value never has these types.
						throw new Exception("Shouldn't find a multinode here");
					case EsfParser.ValueType.Short:
						this.outer.w.Write((short)this.value);
						break;
					case EsfParser.ValueType.SingleNode:
						throw new Exception("Shouldn't find a singlenode here");
					case EsfParser.ValueType.UInt:
						this.outer.w.Write((uint)this.value);
						break;
					case EsfParser.ValueType.UInt16:
						this.outer.w.Write((ushort)this.value);
						break;
					case EsfParser.ValueType.UShort:
						this.outer.w.Write((ushort)this.value);
						break;
					default:
						throw new Exception("Found an unexpected type");
				}
			}
		}

		//when isNew is set or other nodes are changed, saving has to be different from when this node has only been changed
		//it will read every node value and write it to the new larger file
		public virtual void SlowSave() {
			this.originalValue = null;
			// Records where the value now starts in the new file, so a later QuickSave after
			// reopening seeks to the right place.
			this.offset = (uint)this.outer.w.BaseStream.Position;

			this.outer.w.Write((byte)this.type);

			switch (this.type) {
					case EsfParser.ValueType.Ascii:
						// The length prefix counts characters. For ASCII that equals the byte
						// count because ChangeValue rejects other characters; for UTF16 the reader
						// multiplies it by 2.
						this.outer.w.Write((ushort)((string)this.value).Length);
						this.outer.w.Write(Encoding.ASCII.GetBytes((string)this.value));
						break;
					case  EsfParser.ValueType.UTF16:
						this.outer.w.Write((ushort)((string)this.value).Length);
						this.outer.w.Write(Encoding.Unicode.GetBytes((string)this.value));
						break;
					case EsfParser.ValueType.Binary4D:
					case EsfParser.ValueType.Binary4C:
					case EsfParser.ValueType.Binary4B:
					case EsfParser.ValueType.Binary4A:
					case EsfParser.ValueType.Binary49:
					case EsfParser.ValueType.Binary48:
					case EsfParser.ValueType.Binary47:
					case EsfParser.ValueType.Binary46:
					case EsfParser.ValueType.Binary45:
					case EsfParser.ValueType.Binary44:
					case EsfParser.ValueType.Binary43:
					case EsfParser.ValueType.Binary42:
					case EsfParser.ValueType.Binary41:
						long pos = this.outer.w.BaseStream.Position;
						int size = ((byte[])this.value).Length;
						// The stored field is the absolute end of the data in the new file, not a
						// length. For example, if the field is written at position 1000 and the
						// array has 16 bytes, 1000 + 4 + 16 = 1020 is stored.
						this.outer.w.Write((uint)(pos + 4 + size));
						this.outer.w.Write((byte[])this.value);
						break;
					case EsfParser.ValueType.Boolean:
						this.outer.w.Write((bool)this.value);
						break;
					case EsfParser.ValueType.Byte:
						this.outer.w.Write((byte)this.value);
						break;
					case EsfParser.ValueType.Float:
						this.outer.w.Write((float)this.value);
						break;
					case EsfParser.ValueType.FloatPoint:
						this.outer.w.Write(((EsfParser.FloatPoint)this.value).x);
						this.outer.w.Write(((EsfParser.FloatPoint)this.value).y);
						break;
					case EsfParser.ValueType.Int:
						this.outer.w.Write((int)this.value);
						break;
					case EsfParser.ValueType.MultiNodes:
						throw new Exception("Shouldn't find a multinode here");
					case EsfParser.ValueType.Short:
						this.outer.w.Write((short)this.value);
						break;
					case EsfParser.ValueType.SingleNode:
						throw new Exception("Shouldn't find a singlenode here");
					case EsfParser.ValueType.UInt:
						this.outer.w.Write((uint)this.value);
						break;
					case EsfParser.ValueType.UInt16:
						this.outer.w.Write((ushort)this.value);
						break;
					case EsfParser.ValueType.UShort:
						this.outer.w.Write((ushort)this.value);
						break;
					default:
						throw new Exception("Found an unexpected type");
				}
		}

		public Value(EsfParser outer) {
			this.outer = outer;
		}

		public Value() {}

	}		
		
	/// <summary>
	/// Base of the three container kinds; a node is also a Value, so it can sit in its parent's
	/// values list next to plain fields.
	/// </summary>
	public abstract class Node : EsfParser.Value {
		/// <summary>
		/// The byte after the name index in the node header; it is read and written back unchanged.
		/// </summary>
		public byte unknown;
		/// <summary>
		/// Taken from the node name table; a rewrite stores its index in nodeNames, so it must be
		/// one of those names.
		/// </summary>
		public string name;
		/// <summary>
		/// containsChanges counts edited plain values directly inside this node, and
		/// treeContainsChanges counts edits, copies and deletes anywhere at or below it; a save or
		/// the matching undo brings both back to zero.
		/// </summary>
		public int containsChanges = 0;
		public int treeContainsChanges = 0;
		/// <summary>
		/// False until Parse has read the node's contents; SlowSave copies unparsed nodes byte for
		/// byte from the old file.
		/// </summary>
		public bool beenParsed;

		public abstract void Parse();
		public abstract bool HasSizeChanged();

		//returns the copy of the node on the index specified
		public virtual EsfParser.Node Copy(EsfParser.Node destination, int index) {
			throw new NotImplementedException("Copying not supported for this type node");
		}

		public virtual void UndoCopy() {
			throw new NotImplementedException("Undoing copying not supported for this type node");
		}


		public override string ToString() {
			return name;
		}

		/// <summary>
		/// Walks up the parent links and puts each ancestor's name in front, joined by a backslash;
		/// for a root A with child B the result is A\B.
		/// </summary>
		public string getPath() {
			string path = this.name;
			EsfParser.Node current = this;
			
			while (current.parent != null) {
				current = current.parent;
				path = current.name + "\\" + path;
			}
			return path;
		}

		public void Delete() {
			this.Delete(true);
		}
		/// <summary>
		/// The outer call marks the ancestors once; recursive calls pass false, so each user delete
		/// adds exactly one to each ancestor's treeContainsChanges.
		/// </summary>
		public void Delete(bool updateParents) {
			//when called by the user updateParents is always true
			if (updateParents == true) {
				EsfParser.Node node = this.parent;
				while (node != null) {
					node.treeContainsChanges++;
					node = node.parent;
				}
			}

			// Incremented instead of set, so a node deleted on its own and also through an
			// ancestor stays deleted until both deletes are undone.
			this.isDeleted++;

			// Only already parsed children are in the lists; child nodes parsed later inherit the
			// count, because ValueParser and MultiNodes.Parse copy the parent's isDeleted.
			if (this.GetType() == typeof(EsfParser.SingleNode)) {
				foreach (EsfParser.Value value in ((EsfParser.SingleNode)this).values) {
					if (value.GetType() == typeof(EsfParser.SingleNode) || value.GetType() == typeof(EsfParser.MultiNodes)) {
						((EsfParser.Node)value).Delete(false);
					}
				}
			}	else if (this.GetType() == typeof(EsfParser.MultiNode)) {
				foreach (EsfParser.Value value in ((EsfParser.MultiNode)this).values) {
					if (value.GetType() == typeof(EsfParser.SingleNode) || value.GetType() == typeof(EsfParser.MultiNodes)) {
						((EsfParser.Node)value).Delete(false);
					}
				}
			}	else if (this.GetType() == typeof(EsfParser.MultiNodes)) {
				foreach (EsfParser.MultiNode multinode in ((EsfParser.MultiNodes)this).nodes) {
					multinode.Delete(false);
				}
			}
		}

		public void UnDelete() {
			this.UnDelete(true);
		}
		/// <summary>
		/// Mirrors Delete(bool) step by step; it has to be paired with an earlier Delete so the
		/// counters go back to their former values.
		/// </summary>
		public void UnDelete(bool updateParents) {
			//when called by the user updateParents is always true
			if (updateParents == true) {
				EsfParser.Node node = this.parent;
				while (node != null) {
					node.treeContainsChanges--;
					node = node.parent;
				}
			}

			this.isDeleted--;

			if (this.GetType() == typeof(EsfParser.SingleNode)) {
				foreach (EsfParser.Value value in ((EsfParser.SingleNode)this).values) {
					if (value.GetType() == typeof(EsfParser.SingleNode) || value.GetType() == typeof(EsfParser.MultiNodes)) {
						((EsfParser.Node)value).UnDelete(false);
					}
				}
			}	else if (this.GetType() == typeof(EsfParser.MultiNode)) {
				foreach (EsfParser.Value value in ((EsfParser.MultiNode)this).values) {
					if (value.GetType() == typeof(EsfParser.SingleNode) || value.GetType() == typeof(EsfParser.MultiNodes)) {
						((EsfParser.Node)value).UnDelete(false);
					}
				}
			}	else if (this.GetType() == typeof(EsfParser.MultiNodes)) {
				foreach (EsfParser.MultiNode multinode in ((EsfParser.MultiNodes)this).nodes) {
					multinode.UnDelete(false);
				}
			}
		}

		protected Node() {}
	}

	/// <summary>
	/// One entry of a MultiNodes list. Its offset points at the entry's 4-byte end field, which is
	/// followed directly by its values; the entry has no type byte or name of its own, and its name
	/// is copied from the list.
	/// </summary>
	private class MultiNode : Node	{
		public List<EsfParser.Value> values;

		public MultiNode(EsfParser outer) {
			this.values = new List<EsfParser.Value>();
			this.outer = outer;
		}

		/// <summary>
		/// Skips subtrees that have no recorded changes; the counters are cleared before the
		/// recursion because after this save the file matches memory.
		/// </summary>
		public override void QuickSave() {
			if (this.treeContainsChanges == 0 && this.containsChanges == 0) {
				return;
			}

			this.treeContainsChanges = 0;
			this.containsChanges = 0;

			foreach (EsfParser.Value value in this.values) {
				value.QuickSave();
			}
		}

		public override void SlowSave() {
			// A deleted entry writes nothing, which is how a rewrite of the MultiNodes list drops
			// it.
			if (this.isDeleted > 0) {
				return;
			}

			uint newOffset = (uint)this.outer.w.BaseStream.Position;
			uint originalOffset = this.offset;

			this.outer.r.BaseStream.Seek(this.offset, SeekOrigin.Begin);
			// The shift between the new and old positions, used to move the stored absolute end:
			// an entry moved from 200 to 260 has its end 500 written as 560. The subtraction is
			// done in uint, so a backward move wraps around, but the (uint) cast on the sum
			// truncates it back, and 500 shifted by -40 still gives 460.
			long difference = newOffset - originalOffset;

			if (this.beenParsed == false) {
				uint originalEnd = this.outer.r.ReadUInt32();
				this.outer.w.Write((uint)(originalEnd + difference));

				// Streams the entry's raw values from just after the end field up to originalEnd.
				outer.SaveUnparsedPart(originalEnd);
			} else {				
				// Both streams skip the end field; the writer leaves a gap that is filled in below
				// once the entry's size is known.
				this.outer.r.BaseStream.Seek(4, SeekOrigin.Current);
				this.outer.w.BaseStream.Seek(4, SeekOrigin.Current);
				
				foreach (EsfParser.Value value in this.values) {
					value.SlowSave();
				}

				// Goes back to write the real end at the entry start, then returns to the end so
				// the next value follows it.
				uint newEnd = (uint)this.outer.w.BaseStream.Position;
				this.outer.w.BaseStream.Seek(newOffset, SeekOrigin.Begin);
				this.outer.w.Write(newEnd);
				this.outer.w.BaseStream.Seek(newEnd, SeekOrigin.Begin);
			}

			this.offset = newOffset;
			this.isNew = 0;
			this.isDeleted = 0;
			this.containsChanges = 0;
			this.treeContainsChanges = 0;
		}

		/// <summary>
		/// Reports whether a rewrite is needed: a deleted child node, a child subtree whose size
		/// changed, or a string whose length differs from its original. Edits to fixed-width values
		/// give false, and nodes with zero counters return without looking at their values.
		/// </summary>
		public override bool HasSizeChanged() {
			if (this.containsChanges == 0 && this.treeContainsChanges == 0) {
				return false;
			}

			foreach (EsfParser.Value value in this.values) {
				switch (value.type) {
					case EsfParser.ValueType.MultiNodes:
						if (value.isDeleted > 0 || ((EsfParser.MultiNodes)value).HasSizeChanged()) {
							return true;
						}
						break;
					case EsfParser.ValueType.SingleNode:
						if (value.isDeleted > 0 || ((EsfParser.SingleNode)value).HasSizeChanged()) {
							return true;
						}
						break;
					case EsfParser.ValueType.UTF16:
					case EsfParser.ValueType.Ascii:
						if (value.originalValue != null && ((string)value.value).Length != ((string)value.originalValue).Length) {
							return true;
						}
						break;
					default:
						break;
				}
			}		

			return false;
		}

		/// <summary>
		/// Expects the reader at offset, on the end field; it reads values until the stored
		/// absolute end is reached.
		/// </summary>
		public override void Parse() {
			uint end = this.outer.r.ReadUInt32();
			while (this.outer.r.BaseStream.Position < end) {
				this.values.Add(this.outer.ValueParser(this));
			}
			this.beenParsed = true;
		}

		/// <summary>
		/// Inserts a new unparsed entry at index into destination, which must be a MultiNodes. The
		/// copy takes this entry's offset, so its contents are read or streamed from this entry's
		/// bytes in the file currently open.
		/// </summary>
		public override EsfParser.Node Copy(EsfParser.Node destination, int index) {

			//update all parents
			EsfParser.Node node = destination;
			while (node != null) {
				node.treeContainsChanges++;
				node = node.parent;
			}
			
			EsfParser.MultiNode copy = new EsfParser.MultiNode(this.outer);

			// SlowSave writes an unparsed copy through SaveUnparsedPart, and its raised isNew
			// makes the destination's HasSizeChanged return true, so a rewrite is chosen.
			copy.beenParsed = false;
			copy.containsChanges = 0;
			copy.isDeleted = destination.isDeleted;
			copy.isNew = destination.isNew + 1;
			copy.name = this.name;
			copy.offset = this.offset;
			copy.originalValue = null;
			copy.parent = destination;
			copy.treeContainsChanges = 0;
			copy.type = this.type;
			copy.unknown = this.unknown;
			copy.value = this.value;

			((EsfParser.MultiNodes)destination).nodes.Insert(index, copy);

			return copy;
		}

		/// <summary>
		/// Removes the copy and takes back from each ancestor the one that Copy added, plus any
		/// changes recorded inside the copy since then.
		/// </summary>
		public override void UndoCopy() {
			//update all parents
			EsfParser.Node node = this.parent;
			while (node != null) {
				node.treeContainsChanges -= this.treeContainsChanges;
				node.treeContainsChanges--;
				node = node.parent;
			}
			
			((EsfParser.MultiNodes)this.parent).nodes.Remove(this);
		}

	}

	/// <summary>
	/// A named list of MultiNode entries. In the file it is a type byte, a 2-byte name index, the
	/// unknown byte, an absolute end, an entry count, and then the entries, each starting with its
	/// own absolute end.
	/// </summary>
	private class MultiNodes : Node {
		public List<EsfParser.MultiNode> nodes;
		
		public MultiNodes(EsfParser outer) {
			this.nodes = new List<EsfParser.MultiNode>();
			this.outer = outer;
		}

		public override void QuickSave() {
			if (this.treeContainsChanges == 0 && this.containsChanges == 0) {
				return;
			}

			this.treeContainsChanges = 0;
			this.containsChanges = 0;

			foreach (EsfParser.Value node in this.nodes) {
				node.QuickSave();
			}
		}

		public override void SlowSave() {
			if (this.isDeleted > 0) {
				return;
			}

			uint newOffset = (uint)this.outer.w.BaseStream.Position;

			if (this.beenParsed == false) {
				//unknown data, write as is
				this.outer.r.BaseStream.Seek(this.offset + 4, SeekOrigin.Begin);
				uint end = this.outer.r.ReadUInt32();

				this.outer.r.BaseStream.Seek(-8, SeekOrigin.Current);

				outer.SaveUnparsedPart(end);
			} else {
				this.outer.w.Write((byte)this.type);
				// The name is stored as its index in nodeNames, the same table that SaveAs writes
				// at the end of the file.
				this.outer.w.Write((ushort)outer.nodeNames.IndexOf(this.name));
				this.outer.w.Write(this.unknown);

				uint begin = (uint)this.outer.w.BaseStream.Position;
				
				// Leaves 8 bytes for the end and the count, which are filled in after the entries
				// are written.
				this.outer.w.BaseStream.Seek(8, SeekOrigin.Current);

				// Counts only the entries that remain, because deleted entries write nothing; for
				// example, three entries with one deleted store a count of 2.
				uint actualcount = 0;
				foreach (EsfParser.MultiNode node in this.nodes) {
					if (node.isDeleted == 0) {
						actualcount++;
					}
					node.SlowSave();
				}

				uint end = (uint)this.outer.w.BaseStream.Position;
				this.outer.w.BaseStream.Seek(begin, SeekOrigin.Begin);
				this.outer.w.Write(end);
				this.outer.w.Write(actualcount);
				this.outer.w.BaseStream.Seek(end, SeekOrigin.Begin);
			}

			this.offset = newOffset;
			this.isNew = 0;
			this.isDeleted = 0;
			this.containsChanges = 0;
			this.treeContainsChanges = 0;
		}

		/// <summary>
		/// Any deleted or inserted entry changes the byte size of the list, so it returns true
		/// without checking the entry's contents.
		/// </summary>
		public override bool HasSizeChanged() {
			if (this.containsChanges == 0 && this.treeContainsChanges == 0) {
				return false;
			}

			foreach (EsfParser.MultiNode node in this.nodes) {
				if (node.isDeleted > 0) {
					return true;
				}
				if (node.isNew > 0) {
					return true;
				}
				if (node.HasSizeChanged()) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The reader must be at the type byte. Parse skips the 4 header bytes, reads the end and
		/// the count, then records each entry's position and jumps over it using the entry's own
		/// end field, so the entries stay unparsed.
		/// </summary>
		public override void Parse() {
			this.outer.r.BaseStream.Seek(4, SeekOrigin.Current);
			uint end = this.outer.r.ReadUInt32();
			uint count = this.outer.r.ReadUInt32();
			while (this.outer.r.BaseStream.Position < end) {
				EsfParser.MultiNode node = new MultiNode(this.outer);
				node.offset = (uint)this.outer.r.BaseStream.Position;
				node.parent = this;
				node.name = this.name;
				// Entries inherit the list's deletion and insertion counts, so they save and
				// report the same way as the list.
				node.isDeleted = this.isDeleted;
				node.isNew = this.isNew;

				this.nodes.Add(node);
				this.outer.r.BaseStream.Seek(this.outer.r.ReadUInt32(), SeekOrigin.Begin);
				count--;
			}
			this.beenParsed = true;
		}

	}

	/// <summary>
	/// A named node that holds a sequence of values. In the file it is a type byte, a 2-byte name
	/// index, the unknown byte, an absolute end, and then values up to that end.
	/// </summary>
	private class SingleNode : Node {
		public List<EsfParser.Value> values;

		public SingleNode(EsfParser outer) {
			this.outer = outer;
			this.values = new List<EsfParser.Value>();
		}

		private SingleNode() {}

		public override void QuickSave() {
			if (this.treeContainsChanges == 0 && this.containsChanges == 0) {
				return;
			}

			this.treeContainsChanges = 0;
			this.containsChanges = 0;

			foreach (EsfParser.Value value in this.values) {
				value.QuickSave();
			}
		}

		public override void SlowSave() {
			if (this.isDeleted > 0) {
				return;
			}

			uint newOffset = (uint)this.outer.w.BaseStream.Position;
			uint originalOffset = this.offset;

			this.outer.r.BaseStream.Seek(this.offset, SeekOrigin.Begin);
			long difference = newOffset - originalOffset;

			if (this.beenParsed == false) {
				//most be a null node
				this.outer.w.Write(this.outer.r.ReadUInt32());
				uint originalEnd = this.outer.r.ReadUInt32();
				this.outer.w.Write((uint)(originalEnd + difference));

				outer.SaveUnparsedPart(originalEnd);
			} else {
				this.outer.w.Write((byte)this.type);
				this.outer.w.Write((ushort)outer.nodeNames.IndexOf(this.name));
				this.outer.w.Write(this.unknown);
				
				//skip already written end/count field for now
				this.outer.r.BaseStream.Seek(8, SeekOrigin.Current);
				this.outer.w.BaseStream.Seek(4, SeekOrigin.Current);
				
				foreach (EsfParser.Value value in this.values) {
					value.SlowSave();
				}

				uint newEnd = (uint)this.outer.w.BaseStream.Position;
				// The end field sits 4 bytes after the start of the node.
				this.outer.w.BaseStream.Seek(newOffset + 4, SeekOrigin.Begin);
				this.outer.w.Write(newEnd);
				this.outer.w.BaseStream.Seek(newEnd, SeekOrigin.Begin);
			}

			this.offset = newOffset;
			this.isNew = 0;
			this.isDeleted = 0;
			this.containsChanges = 0;
			this.treeContainsChanges = 0;
		}

		public override bool HasSizeChanged() {
			if (this.containsChanges == 0 && this.treeContainsChanges == 0) {
				return false;
			}

			foreach (EsfParser.Value value in this.values) {
				switch (value.type) {
					case EsfParser.ValueType.MultiNodes:
						if (value.isDeleted > 0 || ((EsfParser.MultiNodes)value).HasSizeChanged()) {
							return true;
						}
						break;
					case EsfParser.ValueType.SingleNode:
						if (value.isDeleted > 0 || ((EsfParser.SingleNode)value).HasSizeChanged()) {
							return true;
						}
						break;
					case EsfParser.ValueType.UTF16:
					case EsfParser.ValueType.Ascii:
						if (value.originalValue != null && ((string)value.value).Length != ((string)value.originalValue).Length) {
							return true;
						}
						break;
					default:
						break;
				}
			}		

			return false;
		}

		/// <summary>
		/// The reader must be at offset. Parse skips the type byte, the name index and the unknown
		/// byte, reads the end, and reads values up to it; child nodes among them stay unparsed
		/// because ValueParser jumps to their end.
		/// </summary>
		public override void Parse() {
			this.outer.r.BaseStream.Seek(4, SeekOrigin.Current);
			uint end = this.outer.r.ReadUInt32();
			while (this.outer.r.BaseStream.Position < end) {
				this.values.Add(this.outer.ValueParser(this));
			}
			this.beenParsed = true;
		}
	}

	/// <summary>
	/// Type codes as stored in the file. Every switch in this class over them has to keep the same
	/// payload layout: fixed widths, strings with a 2-byte length prefix, and a 4-byte absolute end
	/// for binaries and nodes.
	/// </summary>
	public enum ValueType : byte {
		Short = 0,
		Boolean = 1,
		Int = 4,
		Byte = 6,
		UInt16 = 7,
		UInt = 8,
		Float = 10,
		FloatPoint = 12,
		UTF16 = 14,
		Ascii = 15,
		UShort = 16,
		SingleNode = 128,
		MultiNodes = 129,
		Binary41 = 0x41,
		Binary42 = 0x42,
		Binary43 = 0x43,
		Binary44 = 0x44,
		Binary45 = 0x45,
		Binary46 = 0x46,
		Binary47 = 0x47,
		Binary48 = 0x48,
		Binary49 = 0x49,
		Binary4A = 0x4A,
		Binary4B = 0x4B,
		Binary4C = 0x4C,
		Binary4D = 0x4D
	}

	/// <summary>
	/// The first uint of the file; ABCE headers carry two more uints before the offset of the name
	/// table.
	/// </summary>
	private enum EsfType : uint {
		ABCD = 43981,
		ABCE = 43982
	}

	/// <summary>
	/// offsetNodeNames is an absolute position. It is stored at byte 4 for ABCD and at byte 12 for
	/// ABCE, and SaveAs relies on this when it writes the field back.
	/// </summary>
	struct Header {
		public EsfType magic;
		public uint unknown1;
		public uint unknown2;
		public uint offsetNodeNames;
	}

	/// <summary>
	/// ToString produces the x;y form that ChangeValue parses back.
	/// </summary>
	private struct FloatPoint {
		public float x;
		public float y;
		
		public override string ToString() {
			return x + ";" + y;
		}
	}
	
	private string filename;
	/// <summary>
	/// Created only by Save and SaveAs.
	/// </summary>
	private BinaryWriter w;
	private BinaryReader r;
	private FileStream fs;
	private StringCollection nodeNames;
	private Node root;
	private Header header;
	public bool readOnly;
	private BackgroundWorker backgroundWorker;
	/// <summary>
	/// The highest progress percentage reported so far; SaveUnparsedPart reports only increases.
	/// </summary>
	private int percentageDone;


	private EsfParser() {}

	/// <summary>
	/// Opens the file read-write, or read-only when access is refused. It then reads the header and
	/// the name table, and reads the root value's header from just after the header; the root's
	/// contents stay unparsed.
	/// </summary>
	public EsfParser(string filename) {
		this.filename = filename;

		try	{
			this.fs = File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
			this.readOnly = false;
		} catch(UnauthorizedAccessException) {
			this.fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			this.readOnly = true;
		}

		this.r = new BinaryReader(this.fs);
		this.header = new Header();
		this.header.magic = (EsfType)this.r.ReadUInt32();
		switch (this.header.magic) {
			case EsfType.ABCE:
				this.header.unknown1 = this.r.ReadUInt32();
				this.header.unknown2 = this.r.ReadUInt32();
				goto case EsfType.ABCD;
			case EsfType.ABCD:		
				this.header.offsetNodeNames = this.r.ReadUInt32();
				// The name table is read first because ValueParser needs it to resolve the root's
				// name; the saved position is used to come back to the root afterwards.
				long lastPos = this.r.BaseStream.Position;
			
				this.r.BaseStream.Seek(this.header.offsetNodeNames, SeekOrigin.Begin);
				this.nodeNames = this.ParseNodeNames();

				this.r.BaseStream.Seek(lastPos, SeekOrigin.Begin);
				// The value right after the header must be a node, or this cast fails.
				this.root = (Node)ValueParser(null);
				break;
			default:
				throw new Exception("Unsupported ESF type");
		}
	}

	~EsfParser() {
		this.Close();
	}

	//close the files; the finalizer does it too
	public void Close() {
		if (this.r != null)	{
			this.r.Close();
		}
		if (this.fs != null) {
			this.fs.Close();
		}
	}
		
	//Get the root node
	public List<Node> GetChildren() {
		// Returns the root in a one-element list, so callers can treat it like any list of
		// children.
		List<Node> Result = new List<Node>();
		Result.Add(this.root);
		return Result;
	}

	/// <summary>
	/// Parses the node on the first call and returns its child nodes; a later call on the same node
	/// returns an empty list, so callers have to keep the first result.
	/// </summary>
	public List<Node> GetChildren(Node node) {
		List<Node> Result = new List<Node>();
		if (node.beenParsed == true) {
			return Result;
		}
		// The Parse methods read from the current position, so the reader is moved to the node
		// first.
		this.r.BaseStream.Seek(node.offset, SeekOrigin.Begin);
		node.Parse();

		if (node.GetType() == typeof(MultiNodes)) {	
			MultiNodes nodes = (MultiNodes)node;
			foreach (MultiNode mnode in nodes.nodes) {
				Result.Add(mnode);
			}
		} else if (node.GetType() == typeof(SingleNode)) {
			SingleNode snode = (SingleNode)node;
			foreach (Value value in snode.values) {
				if (value.type == ValueType.SingleNode || value.type == ValueType.MultiNodes) {
					Result.Add((Node)value);
				}
			}
		} else if (node.GetType() == typeof(MultiNode)) {
			MultiNode mnode = (MultiNode)node;
			foreach (Value value in mnode.values) {
				if (value.type == ValueType.SingleNode || value.type == ValueType.MultiNodes) {
					Result.Add((Node)value);
				}
			}
		} else {
			throw new Exception("GetChildren can only work on nodes");
		}

		return Result;
	}

	/// <summary>
	/// Returns the plain values of a parsed node in file order. A MultiNodes holds only entries and
	/// gives nothing, and a node that is not parsed yet gives an empty list.
	/// </summary>
	public List<Value> GetValues(Node node) {
		List<Value> Result = new List<Value>();

		//root node has no values
		if (node == null) {
			return Result;
		}

		if (node.GetType() == typeof(MultiNodes)) {	
			//return no values
		} else if (node.GetType() == typeof(SingleNode)) {
			SingleNode snode = (SingleNode)node;
			foreach (Value value in snode.values) {
				if (value.type != ValueType.MultiNodes && value.type != ValueType.SingleNode) {
					Result.Add(value);
				}
			}
		} else if (node.GetType() == typeof(MultiNode)) {
			MultiNode mnode = (MultiNode)node;
			foreach (Value value in mnode.values) {
				if (value.type != ValueType.MultiNodes && value.type != ValueType.SingleNode) {
					Result.Add(value);
				}
			}
		} else {
			throw new Exception("Can only get values for nodes");
		}

		return Result;
	}

	private StringCollection ParseNodeNames() {
		// The table is a 2-byte count followed by that many ASCII names, each with a 2-byte length
		// prefix; list order gives each name its index.
		ushort count = this.r.ReadUInt16();
		StringCollection Result = new StringCollection();

		for (ushort index = 0; index < count; index++) {
			ushort length = this.r.ReadUInt16();
			Result.Add(Encoding.ASCII.GetString(this.r.ReadBytes(length)));
		}

		return Result;
	}

	//this can create nodes too which are treated as values
	//the ValueType returned is just the one of the value, not the node
	//because this function can be recursive the offset and parent are set in this function
	private Value ValueParser(Node parent) {
		Value Result;
		ValueType type = (ValueType)this.r.ReadByte();

		//read the node value headers
		switch (type) {
			case ValueType.SingleNode:
				Result = new SingleNode(this);
				break;
			case ValueType.MultiNodes:
				Result = new MultiNodes(this);
				break;
			default:
				Result = new Value(this);
				break;
		}
		
		Result.parent = parent; //set the parent
		// Minus 1 because the type byte has already been read, so offset points at the type byte.
		Result.offset = (uint)this.r.BaseStream.Position - 1;
		Result.type = type;

		switch (type) {
			case ValueType.Binary41:
			case ValueType.Binary42:
			case ValueType.Binary43:
			case ValueType.Binary44:
			case ValueType.Binary45:
			case ValueType.Binary46:
			case ValueType.Binary47:
			case ValueType.Binary48:
			case ValueType.Binary49:
			case ValueType.Binary4A:
			case ValueType.Binary4B:
			case ValueType.Binary4C:
			case ValueType.Binary4D:
				// The field holds an absolute end, so the length is that end minus the position
				// after the field; for example, a field of 120 read at 104 gives 16 bytes.
				int size = (int)(this.r.ReadUInt32() - this.r.BaseStream.Position);
				Result.value = r.ReadBytes(size);
				break;
			case ValueType.Ascii:
				ushort len = this.r.ReadUInt16();
				Result.value = Encoding.ASCII.GetString(this.r.ReadBytes(len));
				break;
			case ValueType.Boolean:
				Result.value = this.r.ReadBoolean();
				break;
			case ValueType.Byte:
				Result.value = this.r.ReadByte();
				break;
			case ValueType.Int:
				Result.value = this.r.ReadInt32();
				break;
			case ValueType.Float:
				Result.value = this.r.ReadSingle();
				break;
			case ValueType.SingleNode:
			case ValueType.MultiNodes:
				((Node)Result).name = this.nodeNames[this.r.ReadUInt16()];
				((Node)Result).unknown = this.r.ReadByte();
				// Jumps to the node's end and skips its contents; Parse reads them later from
				// offset.
				this.r.BaseStream.Seek(this.r.ReadUInt32(), SeekOrigin.Begin);

				//The new node inherits deleted or inserted status if it's a subnode of a deleted or inserted node
				if (parent != null) {
					Result.isDeleted = parent.isDeleted;
					Result.isNew = parent.isNew;
				}
				break;
			case ValueType.FloatPoint:
				FloatPoint point = new FloatPoint();
				point.x = this.r.ReadSingle();
				point.y = this.r.ReadSingle();
				Result.value = point;
				break;
			case ValueType.Short:
				Result.value = r.ReadInt16();
				break;
			case ValueType.UInt:
				Result.value = this.r.ReadUInt32();
				break;
			case ValueType.UInt16:
				Result.value = this.r.ReadUInt16();
				break;
			case ValueType.UShort:
				Result.value = this.r.ReadUInt16();
				break;
			case ValueType.UTF16:
				ushort doublelen = this.r.ReadUInt16();
				// The prefix counts characters, so twice as many bytes are read.
				Result.value = Encoding.Unicode.GetString(this.r.ReadBytes(doublelen*2));
				break;
			default:
				throw new Exception("Unsupported value type: " + (byte)type + " at: " + Convert.ToString(Result.offset, 16));
		}

		return Result;
	}

	/// <summary>
	/// Restores the stored original and reverses the counter updates that ChangeValue made; without
	/// an original, nothing happens, so a second call does nothing.
	/// </summary>
	public void UndoChangeValue(Value value) {
		if (value.originalValue != null) {
			value.value = value.originalValue;
			value.originalValue = null;

			//update all parents
			EsfParser.Node node = value.parent;
			// Plain values always get a node as parent, because only the root is parsed with a
			// null parent and the root is a node.
			node.containsChanges--;

			for (; node != null; node = node.parent) {
				node.treeContainsChanges--;
			}

		}
	}
		
	//Change a value with the input as a string, value can not be a multinode or singlenode
	public bool ChangeValue(string newValue, Value value) {
		//oldValue is not available to legacy code checking for changes
		Object oldValue = value.originalValue != null ? value.originalValue : value.value;

		try	{
			// Parses newValue into the value's type. Binary and node values and unparseable input
			// return false; after the first successful change, the original is recorded and the
			// counters are raised.
			switch (value.type)	{
				case ValueType.Binary41:
				case ValueType.Binary42:
				case ValueType.Binary43:
				case ValueType.Binary44:
				case ValueType.Binary45:
				case ValueType.Binary46:
				case ValueType.Binary47:
				case ValueType.Binary48:
				case ValueType.Binary49:
				case ValueType.Binary4A:
				case ValueType.Binary4B:
				case ValueType.Binary4C:
				case ValueType.Binary4D:
					throw new FormatException("Can't edit binary data in a listview");
				case ValueType.Ascii:
					// Encoding.ASCII replaces characters outside ASCII with '?', so a round trip
					// that differs means the text contains such characters; for example, "é" comes
					// back as "?".
					if (Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(newValue)) != newValue) {
						throw new FormatException("ASCII string can't contain extended characters");
					}
					value.value = newValue;
					break;
				case ValueType.Boolean:
					value.value = Boolean.Parse(newValue);
					break;
				case ValueType.Byte:
					value.value = Byte.Parse(newValue);
					break;
				case ValueType.Int:
					value.value = Int32.Parse(newValue);
					break;
				case ValueType.Float:
					value.value = Single.Parse(newValue);
					break;
				case ValueType.SingleNode:
					throw new FormatException("Can't edit nodes in a listview");
				case ValueType.MultiNodes:
					throw new FormatException("Can't edit nodes in a listview");
				case ValueType.FloatPoint:
					// Expects the x;y form of FloatPoint.ToString; empty parts are dropped, so
					// "1;;2" still gives two parts.
					string[] values = newValue.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
					
					if (values.Length != 2) {
						return false;
					}
					
					FloatPoint point = new FloatPoint();
					point.x = float.Parse(values[0]);
					point.y = float.Parse(values[1]);
					
					value.value = point;
					break;
				case ValueType.Short:
					value.value = short.Parse(newValue);
					break;
				case ValueType.UInt:
					value.value = uint.Parse(newValue);
					break;
				case ValueType.UInt16:
					value.value = ushort.Parse(newValue);
					break;
				case ValueType.UShort:
					value.value = ushort.Parse(newValue);
					break;
				case ValueType.UTF16:
					value.value = newValue;
					break;
				default:
					throw new Exception("Unsupported value type: " + value.type);
			}

			// we need to remember the original unchanged value
			if (value.originalValue == null) {
				value.originalValue = oldValue;

				//update all parents
				EsfParser.Node node = value.parent;
				// The direct parent counts the edit in containsChanges, and the loop below adds
				// one to treeContainsChanges of the parent and every ancestor up to the root.
				node.containsChanges++;

				for (; node != null; node = node.parent) {
					node.treeContainsChanges++;
				}
			}

			return true;
		} catch (ArgumentNullException) {
			return false;
		} catch (FormatException) {
			return false;
		}
	}

	public bool hasChanges() {
		// Checking the root is enough, because every change path adds to the root's
		// treeContainsChanges.
		if (this.root.treeContainsChanges > 0 || this.root.containsChanges > 0) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Saves in place when no size changed; otherwise it rewrites into a temp file through SaveAs,
	/// replaces the original with it, and reopens it.
	/// </summary>
	public void Save(BackgroundWorker bw) {
		this.backgroundWorker = bw;
		if (this.root.HasSizeChanged() == false) {
			// The writer uses the same stream as the reader; QuickSave positions it for each
			// value.
			this.w = new BinaryWriter(this.fs);
			this.root.QuickSave();
			this.w.Flush();
		} else {
			string temp = Path.GetTempFileName();
			string original = this.filename;
			SaveAs(temp, bw);
			// SaveAs points filename at the temp file; restoring it makes the delete and move
			// below act on the original path.
			this.filename = original;

			// Releases the handle that SaveAs opened on the temp file so the file can be moved.
			this.r.Close();
			File.Delete(this.filename);
			File.Move(temp, this.filename);

			try	{
				this.fs = File.Open(this.filename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
				this.readOnly = false;
			} catch(UnauthorizedAccessException) {
				this.fs = File.Open(this.filename, FileMode.Open, FileAccess.Read, FileShare.Read);
				this.readOnly = true;
			}

			this.r = new BinaryReader(this.fs);			
		}
	}

	/// <summary>
	/// Writes the file to newFilename and then reopens it as the current file, so later reads and
	/// saves use the new path.
	/// </summary>
	public void SaveAs(string newFilename, BackgroundWorker bw) {
		this.backgroundWorker = bw;
		if (this.root.HasSizeChanged() == false) {
			// An exact copy keeps every offset valid, so QuickSave can patch the copy in place.
			File.Copy(this.filename, newFilename, true);
			this.fs = File.Open(newFilename, FileMode.Open, FileAccess.Write, FileShare.None);
			this.w = new BinaryWriter(this.fs);
			this.root.QuickSave();
			this.w.Close();
		} else {			
			this.fs = File.Open(newFilename, FileMode.Create, FileAccess.Write, FileShare.None);
			this.w = new BinaryWriter(fs);
			this.w.Write((uint)this.header.magic);

			//only this file header version has unknowns
			if (this.header.magic == EsfType.ABCE) {
				this.w.Write(this.header.unknown1);
				this.w.Write(this.header.unknown2);
			}

			// Placeholder for the offset of the name table, filled in once the size of the tree is
			// known.
			this.w.BaseStream.Seek(4, SeekOrigin.Current);

			// The reader still points at the old file, which SlowSave and SaveUnparsedPart copy
			// from.
			this.root.SlowSave();

			uint newOffsetNodeNames = (uint)this.w.BaseStream.Position;
			
			//Write back the node offset
			if (this.header.magic == EsfType.ABCE) {
				// 12 is the magic plus the two extra uints of ABCE; 4 is just past the magic for
				// ABCD.
				this.w.BaseStream.Seek(12, SeekOrigin.Begin);
			} else {
				this.w.BaseStream.Seek(4, SeekOrigin.Begin);
			}
			
			this.w.Write(newOffsetNodeNames);
			this.w.BaseStream.Seek(newOffsetNodeNames, SeekOrigin.Begin);
			
			//Write node names
			this.w.Write((ushort)nodeNames.Count);
			// Written in the same order as read, so the name indexes that SlowSave stored stay
			// valid.
			foreach (string name in nodeNames) {
				this.w.Write((ushort)name.Length);
				this.w.Write(Encoding.ASCII.GetBytes(name));
			}

			this.w.Close();
		}

		// Closes the old file before reopening the new one as the current file.
		this.r.Close();
		this.fs.Close();
		this.filename = newFilename;

		try	{
			this.fs = File.Open(newFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
			this.readOnly = false;
		} catch(UnauthorizedAccessException) {
			this.fs = File.Open(newFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
			this.readOnly = true;
		}

		this.r = new BinaryReader(this.fs);
	}

	//Save the unparsed part of the original file to the new one
	//the offset of this node in the new file has to be set in advance
	public void SaveUnparsedPart(uint endOffsetSource) {
		// Progress is measured by the read position in the old file; for example, position 5000 of
		// 20000 gives 25.
		int newPercentage = (int)((this.r.BaseStream.Position * 100)/this.r.BaseStream.Length);
		if (newPercentage > this.percentageDone) {
			this.percentageDone = newPercentage;
			backgroundWorker.ReportProgress(this.percentageDone);
		}

		// Copies values until endOffsetSource, shifting every absolute end offset by the distance
		// between the two streams and recursing into nested nodes and list entries.
		while (this.r.BaseStream.Position < endOffsetSource) {
			// Computed before each value, as the shift applied to end fields inside it; reading at
			// 300 while writing at 340 turns an end of 450 into 490.
			long difference = this.w.BaseStream.Position - this.r.BaseStream.Position;
			ValueType type = (ValueType)this.r.ReadByte();
			this.w.Write((byte)type);
		
			switch (type) {
				case ValueType.Binary41:
				case ValueType.Binary42:
				case ValueType.Binary43:
				case ValueType.Binary44:
				case ValueType.Binary45:
				case ValueType.Binary46:
				case ValueType.Binary47:
				case ValueType.Binary48:
				case ValueType.Binary49:
				case ValueType.Binary4A:
				case ValueType.Binary4B:
				case ValueType.Binary4C:
				case ValueType.Binary4D:
					uint size = this.r.ReadUInt32();
					this.w.Write((uint)(size + difference));
					// As in ValueParser, the data length is the end minus the position after the
					// field.
					this.w.Write(this.r.ReadBytes((int)(size - this.r.BaseStream.Position)));
					break;
				case ValueType.Boolean:
				case ValueType.Byte:
					this.w.Write(this.r.ReadByte());
					break;
				case ValueType.Short:
				case ValueType.UInt16:
				case ValueType.UShort:
					this.w.Write(this.r.ReadBytes(2));
					break;
				case ValueType.Int:
				case ValueType.UInt:
				case ValueType.Float:
					this.w.Write(this.r.ReadBytes(4));
					break;
				case ValueType.FloatPoint:
					this.w.Write(this.r.ReadBytes(8));
					break;
				case ValueType.Ascii:
					ushort length = this.r.ReadUInt16();
					this.w.Write(length);
					this.w.Write(this.r.ReadBytes(length));
					break;
				case ValueType.UTF16:
					ushort length2 = this.r.ReadUInt16();
					this.w.Write(length2);
					this.w.Write(this.r.ReadBytes(length2 * 2));
					break;
				case ValueType.SingleNode:
					// The name index and the unknown byte are copied unchanged before the shifted
					// end.
					this.w.Write(this.r.ReadBytes(3));
					uint end = this.r.ReadUInt32();
					this.w.Write((uint)(end + difference));
					this.SaveUnparsedPart(end);
					break;
				case ValueType.MultiNodes:
					this.w.Write(this.r.ReadBytes(3));
					uint end2 = this.r.ReadUInt32();
					this.w.Write((uint)(end2 + difference));
					uint count = this.r.ReadUInt32();
					this.w.Write(count);
					
					for (int i = 0; i < count; i++) {
						// Each entry starts with its own end field, which limits the recursive
						// copy of that entry's values.
						uint end3 = r.ReadUInt32();
						this.w.Write((uint)(end3 + difference));
						this.SaveUnparsedPart(end3);
					}					
					break;
				default:
					throw new Exception("Encountered unknown value type at 0x" + this.r.BaseStream.Position.ToString("x8"));
			} 
		}
	}
}
}
