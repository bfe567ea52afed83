// Stand-in for FFXIVClientStructs: the game's native structures. Plain structs that live in native memory, which the
// stand-in host allocates and fills as the game would; only the members the plug-in uses, plus what the host needs.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Client.System.String;

namespace FFXIVClientStructs.FFXIV.Client.Game.UI
{
    /// <summary>The logged-in character's state: one bit per FishParameter row, and per spearfish row past 20000.</summary>
    public unsafe struct PlayerState
    {
        /// <summary>Set by the host; null while no character is logged in.</summary>
        public static PlayerState* Current;

        public fixed byte CaughtFishBitmask[190];
        public fixed byte CaughtSpearfishBitmask[38];

        public static PlayerState* Instance() => Current;

        public bool IsFishCaught(uint id) => id < 190 * 8 && (CaughtFishBitmask[id / 8] & (1 << (int)(id % 8))) != 0;

        public bool IsSpearfishCaught(uint id)
        {
            var bit = id - 20000;
            return bit < 38 * 8 && (CaughtSpearfishBitmask[bit / 8] & (1 << (int)(bit % 8))) != 0;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.String
{
    public unsafe struct Utf8String
    {
        public byte* StringPtr;
        public long StringLength;

        /// <summary>Copies the bytes into a buffer of its own, null terminated.</summary>
        public void SetString(ReadOnlySpan<byte> value)
        {
            if (StringPtr != null) NativeMemory.Free(StringPtr);
            StringPtr = (byte*)NativeMemory.AllocZeroed((nuint)value.Length + 1);
            value.CopyTo(new Span<byte>(StringPtr, value.Length));
            StringLength = value.Length;
        }

        public void Dtor()
        {
            if (StringPtr != null) NativeMemory.Free(StringPtr);
            StringPtr = null;
            StringLength = 0;
        }

        public override string ToString() => StringPtr == null ? string.Empty : Encoding.UTF8.GetString(StringPtr, (int)StringLength);
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.Memory
{
    public unsafe struct IMemorySpace
    {
        private static IMemorySpace* ui;

        public static IMemorySpace* GetUISpace()
        {
            if (ui == null) ui = (IMemorySpace*)NativeMemory.AllocZeroed(1);
            return ui;
        }

        /// <summary>Zeroed native memory for one T; a node made here is freed by its Destroy(true).</summary>
        public T* Create<T>() where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
    }
}

namespace FFXIVClientStructs.FFXIV.Component.GUI
{
    public enum NodeType : ushort { Res = 1, Image = 2, Text = 3, Component = 1001 }

    [Flags]
    public enum NodeFlags : short { AnchorTop = 1, AnchorLeft = 2, AnchorBottom = 4, AnchorRight = 8, Visible = 0x10 }

    [Flags]
    public enum TextFlags : byte { AutoAdjustNodeSize = 1, Bold = 2, Italic = 4, Edge = 8, Glare = 16, Emboss = 32, WordWrap = 64, MultiLine = 128 }

    public struct ByteColor
    {
        public byte R, G, B, A;
    }

    public unsafe struct AtkResNode
    {
        public uint NodeId;
        public NodeType Type;
        public NodeFlags NodeFlags;
        public AtkResNode* ParentNode;
        public AtkResNode* PrevSiblingNode;
        public AtkResNode* NextSiblingNode;
        public AtkResNode* ChildNode;
        public float X, Y, ScaleX, ScaleY, ScreenX, ScreenY;
        public ushort Width, Height;
        public ByteColor Color;

        private AtkResNode* Self => (AtkResNode*)Unsafe.AsPointer(ref this);

        public bool IsVisible() => (NodeFlags & NodeFlags.Visible) != 0;
        public void ToggleVisibility(bool enable) => NodeFlags = enable ? NodeFlags | NodeFlags.Visible : NodeFlags & ~NodeFlags.Visible;
        public void SetHeight(ushort height) => Height = height;
        public void SetYFloat(float y) => Y = y;
        public float GetScaleX() => ScaleX;
        public float GetScaleY() => ScaleY;

        /// <summary>Releases what the node holds; with free, the node's own memory too.</summary>
        public void Destroy(bool free)
        {
            if (Type == NodeType.Text) ((AtkTextNode*)Self)->NodeText.Dtor();
            if (free) NativeMemory.Free(Self);
        }
    }

    public unsafe struct AtkTextNode
    {
        public AtkResNode AtkResNode;
        public Utf8String NodeText;
        public ByteColor TextColor;
        public ByteColor EdgeColor;
        public byte LineSpacing;
        public byte FontSize;
        public TextFlags TextFlags;

        public void SetText(ReadOnlySpan<byte> str) => NodeText.SetString(str);
        public void SetText(string str) => SetText(Encoding.UTF8.GetBytes(str));

        /// <summary>Height becomes the text's line count times LineSpacing.</summary>
        public void ResizeNodeForCurrentText()
        {
            var lines = 1;
            for (var i = 0; i < NodeText.StringLength; i++)
                if (NodeText.StringPtr[i] == '\n') lines++;
            AtkResNode.Height = (ushort)(lines * LineSpacing);
        }
    }

    public unsafe struct AtkUldManager
    {
        public AtkResNode** NodeList;
        public ushort NodeListCount;
        public AtkResNode* RootNode;

        /// <summary>Rebuilds NodeList from the tree under RootNode: a parent's ChildNode is its last child, and
        /// its other children are reached through PrevSiblingNode.</summary>
        public void UpdateDrawNodeList()
        {
            var nodes = new List<nint>();
            Collect(RootNode, nodes);
            if (NodeList != null) NativeMemory.Free(NodeList);
            NodeList = (AtkResNode**)NativeMemory.Alloc((nuint)Math.Max(1, nodes.Count), (nuint)sizeof(nint));
            for (var i = 0; i < nodes.Count; i++) NodeList[i] = (AtkResNode*)nodes[i];
            NodeListCount = (ushort)nodes.Count;
        }

        private static void Collect(AtkResNode* node, List<nint> into)
        {
            for (; node != null; node = node->PrevSiblingNode)
            {
                into.Add((nint)node);
                Collect(node->ChildNode, into);
            }
        }
    }

    public struct AtkComponentBase
    {
        public AtkUldManager UldManager;
    }

    public unsafe struct AtkComponentNode
    {
        public AtkResNode AtkResNode;
        public AtkComponentBase* Component;

        public ushort Height => AtkResNode.Height;
        public void SetHeight(ushort height) => AtkResNode.SetHeight(height);
    }

    public enum AtkValueType { Undefined, Null, Bool, Int, Int64, UInt, UInt64, Float, Double, String, String8, ManagedString, Vector }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public unsafe struct AtkValue
    {
        [FieldOffset(0)] public AtkValueType Type;
        [FieldOffset(8)] public int Int;
        [FieldOffset(8)] public uint UInt;
        [FieldOffset(8)] public bool Bool;
        [FieldOffset(8)] public float Float;
        [FieldOffset(8)] public byte* String;
    }

    public unsafe struct AtkUnitBase
    {
        public AtkUldManager UldManager;
        public AtkResNode* RootNode;
        public AtkComponentNode* WindowNode;
        public AtkValue* AtkValues;
        public ushort AtkValuesCount;
        public bool IsVisible;

        public AtkResNode* GetNodeById(uint nodeId)
        {
            for (var i = 0; i < UldManager.NodeListCount; i++)
                if (UldManager.NodeList[i]->NodeId == nodeId) return UldManager.NodeList[i];
            return null;
        }

        public AtkTextNode* GetTextNodeById(uint nodeId)
        {
            var node = GetNodeById(nodeId);
            return node != null && node->Type == NodeType.Text ? (AtkTextNode*)node : null;
        }
    }

    public struct AtkArrayData
    {
        public int Size;
    }

    public unsafe struct NumberArrayData
    {
        public AtkArrayData AtkArrayData;
        public int* IntArray;
    }

    public unsafe struct StringArrayData
    {
        public AtkArrayData AtkArrayData;
        public byte** StringArray;
        public byte** ManagedStringArray;

        /// <summary>Managed: the text is copied into the array's own memory; otherwise the pointer is stored.</summary>
        public void SetValue(int index, byte* value, bool readBeforeWrite, bool managed, bool silent)
        {
            if (index < 0 || index >= AtkArrayData.Size) return;
            if (!managed)
            {
                if (!readBeforeWrite || StringArray[index] != value) StringArray[index] = value;
                return;
            }
            var length = 0;
            while (value[length] != 0) length++;
            if (ManagedStringArray[index] != null) NativeMemory.Free(ManagedStringArray[index]);
            var copy = (byte*)NativeMemory.AllocZeroed((nuint)length + 1);
            Buffer.MemoryCopy(value, copy, length, length);
            ManagedStringArray[index] = StringArray[index] = copy;
        }

        /// <summary>The span lives only for this call, so its text is always copied.</summary>
        public void SetValue(int index, ReadOnlySpan<byte> value, bool readBeforeWrite, bool managed, bool silent)
        {
            var terminated = new byte[value.Length + 1];
            value.CopyTo(terminated);
            fixed (byte* ptr = terminated) SetValue(index, ptr, readBeforeWrite, true, silent);
        }

        /// <summary>Allocates an array of size entries.</summary>
        public static StringArrayData* Create(int size)
        {
            var data = (StringArrayData*)NativeMemory.AllocZeroed((nuint)sizeof(StringArrayData));
            data->AtkArrayData.Size = size;
            data->StringArray = (byte**)NativeMemory.AllocZeroed((nuint)size, (nuint)sizeof(nint));
            data->ManagedStringArray = (byte**)NativeMemory.AllocZeroed((nuint)size, (nuint)sizeof(nint));
            return data;
        }
    }

    public unsafe struct AtkStage
    {
        /// <summary>Set by the host.</summary>
        public static AtkStage* Current;

        public NumberArrayData** NumberArrays;
        public StringArrayData** StringArrays;

        public static AtkStage* Instance() => Current;
        public NumberArrayData** GetNumberArrayData() => NumberArrays;
        public StringArrayData** GetStringArrayData() => StringArrays;
    }
}
