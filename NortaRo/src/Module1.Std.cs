using System;
using System.Runtime.InteropServices;

/// <summary>
/// The C++ standard-library internals that Module1 calls (MSVC STL, x64 layouts): the large
/// block allocator, list/tree/vector/string teardown, container proxies, tree lookups and the
/// std::regex node builder.
///
/// Layouts used here (no iterator-debugging proxy unless said so):
///   list  {head, size};          node {next 0, prev 8, value 16}
///   tree  {head, size};          node {left 0, parent 8, right 16, color 24, isnil 25, value}
///   vector{first, last, end}
///   string{buffer[16] | ptr, size 16, capacity 24} (32 bytes; heap when capacity > 15 chars)
///   proxy {container, first iterator}; iterator {proxy, next iterator}
/// </summary>
internal partial class Module1
{
    // --- allocation -----------------------------------------------------------------------------

    /// <summary>
    /// std::_Throw_bad_array_new_length: an element count whose byte size cannot be represented.
    /// </summary>
    internal static void kch()
    {
        throw new OutOfMemoryException("bad array new length");
    }

    /// <summary>
    /// Large blocks (4096 bytes or more) are 32-byte aligned: 39 extra bytes are taken, the
    /// pointer is rounded up, and the raw pointer is kept in the 8 bytes before the aligned one
    /// (std::_Allocate_manually_vector_aligned).
    /// </summary>
    internal static unsafe void* kci(ulong bytes)
    {
        ulong blockSize = bytes + 39UL;
        if (blockSize <= bytes)
        {
            kch();
        }
        void* raw = @new(blockSize);
        if (raw == null)
        {
            throw new OutOfMemoryException();
        }
        ulong aligned = ((ulong)raw + 39UL) & ~31UL;
        ((ulong*)aligned)[-1] = (ulong)raw;
        return (void*)aligned;
    }

    /// <summary>
    /// std::_Deallocate: the counterpart of the Allocate functions (kci for large blocks).
    /// </summary>
    private static unsafe void StdDeallocate(void* memory, ulong bytes)
    {
        if (memory == null)
        {
            return;
        }
        if (bytes >= 4096UL)
        {
            void* raw = (void*)((ulong*)memory)[-1];
            delete(raw, bytes + 39UL);
            return;
        }
        delete(memory, bytes);
    }

    // --- strings ----------------------------------------------------------------------------------

    private const int StdStringSize = 32;

    /// <summary>
    /// basic_string::_Tidy_deallocate: frees a heap buffer and leaves an empty string.
    /// charSize is 1 for char and 2 for wchar_t.
    /// </summary>
    private static unsafe void StdStringTidy(void* str, ulong charSize)
    {
        byte* s = (byte*)str;
        ulong capacity = *(ulong*)(s + 24);
        ulong smallCapacity = 16UL / charSize - 1UL;
        if (capacity > smallCapacity)
        {
            StdDeallocate(*(void**)s, (capacity + 1UL) * charSize);
        }
        *(ulong*)(s + 16) = 0UL;
        *(ulong*)(s + 24) = smallCapacity;
        *(ulong*)s = 0UL;
    }

    /// <summary>
    /// ~basic_string&lt;char&gt;.
    /// </summary>
    internal static unsafe void kjv(void* str)
    {
        StdStringTidy(str, 1UL);
    }

    /// <summary>
    /// basic_string move: takes the buffer (heap pointer or the small buffer's bytes), size and
    /// capacity of the source and leaves the source empty. The target is empty on entry.
    /// </summary>
    internal static unsafe void mfz(void* target, void* source)
    {
        Buffer.MemoryCopy(source, target, StdStringSize, StdStringSize);
        byte* s = (byte*)source;
        *(ulong*)(s + 16) = 0UL;
        *(ulong*)(s + 24) = 15UL;
        *(ulong*)s = 0UL;
    }

    // --- vectors -----------------------------------------------------------------------------------

    /// <summary>
    /// vector::_Tidy: runs the element destructor over [first, last) when there is one, frees the
    /// storage and leaves the vector empty.
    /// </summary>
    private static unsafe void StdVectorTidy(void* vector, ulong elementSize, delegate*<void*, void> destroyElement)
    {
        byte** v = (byte**)vector;
        byte* first = v[0];
        if (first == null)
        {
            return;
        }
        if (destroyElement != null)
        {
            for (byte* p = first; p < v[1]; p += elementSize)
            {
                destroyElement(p);
            }
        }
        StdDeallocate(first, (ulong)(v[2] - first));
        v[0] = null;
        v[1] = null;
        v[2] = null;
    }

    private static unsafe void DestroyNarrowString(void* str)
    {
        StdStringTidy(str, 1UL);
    }

    /// <summary>
    /// ~vector&lt;std::string&gt; (the PDF file identifiers).
    /// </summary>
    internal static unsafe void mxc(void* vector)
    {
        StdVectorTidy(vector, StdStringSize, &DestroyNarrowString);
    }

    internal static unsafe void mxc(ulong vector)
    {
        mxc((void*)vector);
    }

    /// <summary>
    /// ~vector&lt;unsigned __int64&gt; (the PDF xref table offsets).
    /// </summary>
    internal static unsafe void mxa(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    /// <summary>
    /// ~vector of the iOS keychain items.
    /// </summary>
    internal static unsafe void iup(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    /// <summary>
    /// ~vector of the iOS backup accounts.
    /// </summary>
    internal static unsafe void ivh(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void mwq(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void mww(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void kub(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void kuc(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void nar(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void nav(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void njn(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void mnx(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void mpj(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void nzq(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void ocr(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void odr(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    internal static unsafe void oot(void* vector)
    {
        StdVectorTidy(vector, 8UL, null);
    }

    // --- lists -------------------------------------------------------------------------------------

    /// <summary>
    /// list::_Tidy: frees every node and the head node, and leaves the list without a head.
    /// </summary>
    private static unsafe void StdListTidy(void* list, ulong nodeSize)
    {
        byte** l = (byte**)list;
        byte* head = l[0];
        if (head == null)
        {
            return;
        }
        byte* node = *(byte**)head;
        while (node != head && node != null)
        {
            byte* next = *(byte**)node;
            StdDeallocate(node, nodeSize);
            node = next;
        }
        StdDeallocate(head, nodeSize);
        l[0] = null;
        *(ulong*)(l + 1) = 0UL;
    }

    /// <summary>
    /// list::_Buynode0 for the head: a node linked to itself.
    /// </summary>
    private static unsafe void* StdListBuyHead(ulong nodeSize)
    {
        byte* node = (byte*)@new(nodeSize);
        if (node == null)
        {
            throw new OutOfMemoryException();
        }
        *(byte**)node = node;
        *(byte**)(node + 8) = node;
        return node;
    }

    /// <summary>
    /// ~list of the allocation and file maps (40-byte nodes).
    /// </summary>
    internal static unsafe void kfv(void* list, void* allocator)
    {
        StdListTidy(list, 40UL);
    }

    internal static unsafe void kgf(void* list)
    {
        StdListTidy(list, 40UL);
    }

    internal static unsafe void* ksa(void* allocator)
    {
        return StdListBuyHead(32UL);
    }

    internal static unsafe void krr(void* list, void* allocator)
    {
        StdListTidy(list, 32UL);
    }

    internal static unsafe void ocb(void* list, void* allocator)
    {
        StdListTidy(list, 32UL);
    }

    // --- trees (map / set) ------------------------------------------------------------------------

    private static unsafe bool TreeIsNil(byte* node)
    {
        return node[25] != 0;
    }

    /// <summary>
    /// _Tree_val::_Erase_tree: frees a subtree, right branches recursively and left ones in the
    /// loop, as the STL does. destroyValue, when given, runs on the value of each node first.
    /// </summary>
    private static unsafe void StdTreeErase(byte* node, ulong nodeSize, int valueOffset, delegate*<void*, void> destroyValue)
    {
        while (node != null && !TreeIsNil(node))
        {
            StdTreeErase(*(byte**)(node + 16), nodeSize, valueOffset, destroyValue);
            byte* left = *(byte**)node;
            if (destroyValue != null)
            {
                destroyValue(node + valueOffset);
            }
            StdDeallocate(node, nodeSize);
            node = left;
        }
    }

    /// <summary>
    /// Erases every node and leaves an empty tree whose head points to itself.
    /// </summary>
    private static unsafe void StdTreeClear(void* tree, ulong nodeSize, int valueOffset, delegate*<void*, void> destroyValue)
    {
        byte** t = (byte**)tree;
        byte* head = t[0];
        if (head == null)
        {
            return;
        }
        StdTreeErase(*(byte**)(head + 8), nodeSize, valueOffset, destroyValue);
        *(byte**)head = head;
        *(byte**)(head + 8) = head;
        *(byte**)(head + 16) = head;
        *(ulong*)(t + 1) = 0UL;
    }

    /// <summary>
    /// ~_Tree: erases every node, then frees the head node.
    /// </summary>
    private static unsafe void StdTreeDestroy(void* tree, ulong nodeSize, int valueOffset, delegate*<void*, void> destroyValue)
    {
        byte** t = (byte**)tree;
        byte* head = t[0];
        if (head == null)
        {
            return;
        }
        StdTreeClear(tree, nodeSize, valueOffset, destroyValue);
        StdDeallocate(head, nodeSize);
        t[0] = null;
    }

    /// <summary>
    /// _Tree::_Buyheadnode: a black nil node whose links point to itself.
    /// </summary>
    private static unsafe void* StdTreeBuyHead(ulong nodeSize)
    {
        byte* node = (byte*)@new(nodeSize);
        if (node == null)
        {
            throw new OutOfMemoryException();
        }
        *(byte**)node = node;
        *(byte**)(node + 8) = node;
        *(byte**)(node + 16) = node;
        node[24] = 1;
        node[25] = 1;
        return node;
    }

    /// <summary>
    /// _Tree::find for an unsigned key at keyOffset: the lower bound, or the head when the key
    /// is absent.
    /// </summary>
    private static unsafe void* StdTreeFindUInt32(void* tree, int keyOffset, uint key)
    {
        byte* head = *(byte**)tree;
        byte* where = head;
        byte* node = *(byte**)(head + 8);
        while (!TreeIsNil(node))
        {
            if (*(uint*)(node + keyOffset) < key)
            {
                node = *(byte**)(node + 16);
            }
            else
            {
                where = node;
                node = *(byte**)node;
            }
        }
        if (where == head || key < *(uint*)(where + keyOffset))
        {
            return head;
        }
        return where;
    }

    private static unsafe void* StdTreeFindUInt16(void* tree, int keyOffset, ushort key)
    {
        byte* head = *(byte**)tree;
        byte* where = head;
        byte* node = *(byte**)(head + 8);
        while (!TreeIsNil(node))
        {
            if (*(ushort*)(node + keyOffset) < key)
            {
                node = *(byte**)(node + 16);
            }
            else
            {
                where = node;
                node = *(byte**)node;
            }
        }
        if (where == head || key < *(ushort*)(where + keyOffset))
        {
            return head;
        }
        return where;
    }

    /// <summary>
    /// ~map/set of block ranges (48-byte nodes): the bad-block lists of a backup and the blocks
    /// of the camera scan.
    /// </summary>
    internal static unsafe void gxh(void* tree)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    /// <summary>
    /// ~set of the possible moov box positions of the camera scan (40-byte nodes).
    /// </summary>
    internal static unsafe void hco(void* tree)
    {
        StdTreeDestroy(tree, 40UL, 32, null);
    }

    internal static unsafe void kss(void* tree)
    {
        StdTreeDestroy(tree, 40UL, 32, null);
    }

    internal static unsafe void ksr(void* tree)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void krp(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void krv(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 40UL, 28, null);
    }

    internal static unsafe void kry(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void* krz(void* allocator)
    {
        return StdTreeBuyHead(48UL);
    }

    internal static unsafe void* ksb(void* allocator)
    {
        return StdTreeBuyHead(40UL);
    }

    internal static unsafe void* ooi(void* allocator)
    {
        return StdTreeBuyHead(48UL);
    }

    /// <summary>
    /// map&lt;unsigned, unsigned&gt;::find; the pair starts at byte 28 of a node.
    /// </summary>
    internal static unsafe void* kru(void* tree, uint* key)
    {
        return StdTreeFindUInt32(tree, 28, *key);
    }

    /// <summary>
    /// map&lt;unsigned, T&gt;::find; the pair starts at byte 32 of a node.
    /// </summary>
    internal static unsafe void* krw(void* tree, uint* key)
    {
        return StdTreeFindUInt32(tree, 32, *key);
    }

    /// <summary>
    /// map&lt;unsigned short, T&gt;::find.
    /// </summary>
    internal static unsafe void* mpa(void* tree, ushort* key)
    {
        return StdTreeFindUInt16(tree, 32, *key);
    }

    /// <summary>
    /// ~_Tree with 56-byte nodes.
    /// </summary>
    internal static unsafe void ltb(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 56UL, 32, null);
    }

    /// <summary>
    /// Move assignment, first half: the target tree is emptied (its head stays).
    /// </summary>
    internal static unsafe void lsv(void* tree)
    {
        StdTreeClear(tree, 56UL, 32, null);
    }

    /// <summary>
    /// Move assignment, second half: the target takes the source's nodes by swapping heads and
    /// sizes; the source keeps the target's empty head.
    /// </summary>
    internal static unsafe void ltc(void* target, void* source)
    {
        ulong* t = (ulong*)target;
        ulong* s = (ulong*)source;
        (t[0], s[0]) = (s[0], t[0]);
        (t[1], s[1]) = (s[1], t[1]);
    }

    /// <summary>
    /// Copy assignment of the allocator/comparator pair: both are empty objects, so the source's
    /// two words are copied over the target's.
    /// </summary>
    internal static unsafe void luk(void* target, void* source)
    {
        if (target == source)
        {
            return;
        }
        ((ulong*)target)[0] = ((ulong*)source)[0];
        ((ulong*)target)[1] = ((ulong*)source)[1];
    }

    /// <summary>
    /// Swaps the two 8-byte members of a pair.
    /// </summary>
    internal static unsafe void lsq(void* pair)
    {
        ulong* p = (ulong*)pair;
        (p[0], p[1]) = (p[1], p[0]);
    }

    internal static unsafe void mer(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void mes(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void mnp(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void mpb(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 48UL, 32, null);
    }

    internal static unsafe void nzi(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 32UL, 28, null);
    }

    private static unsafe void DestroyStringPair(void* pair)
    {
        StdStringTidy(pair, 1UL);
        StdStringTidy((byte*)pair + StdStringSize, 1UL);
    }

    /// <summary>
    /// ~map&lt;std::string, std::string&gt; (96-byte nodes: links, then the two strings).
    /// </summary>
    internal static unsafe void mye(void* tree, void* allocator)
    {
        StdTreeDestroy(tree, 96UL, 32, &DestroyStringPair);
    }

    // --- container proxies (iterator debugging) -------------------------------------------------

    /// <summary>
    /// _Container_base12::_Orphan_all: detaches every iterator from the container's proxy.
    /// </summary>
    private static unsafe void StdOrphanAll(void* container)
    {
        byte* proxy = *(byte**)container;
        if (proxy == null)
        {
            return;
        }
        byte* iterator = *(byte**)(proxy + 8);
        while (iterator != null)
        {
            byte* next = *(byte**)(iterator + 8);
            *(byte**)iterator = null;
            *(byte**)(iterator + 8) = null;
            iterator = next;
        }
        *(byte**)(proxy + 8) = null;
    }

    /// <summary>
    /// _Container_base12::_Alloc_proxy: a 16-byte proxy that points back to the container.
    /// </summary>
    private static unsafe void StdAllocProxy(void* container)
    {
        byte* proxy = (byte*)@new(16UL);
        if (proxy == null)
        {
            throw new OutOfMemoryException();
        }
        *(void**)proxy = container;
        *(void**)(proxy + 8) = null;
        *(void**)container = proxy;
    }

    internal static unsafe void jyu(void* container)
    {
        StdOrphanAll(container);
    }

    internal static unsafe void kqv(void* container)
    {
        StdOrphanAll(container);
    }

    internal static unsafe void mrd(void* container)
    {
        StdOrphanAll(container);
    }

    internal static unsafe void ltu(void* container)
    {
        StdAllocProxy(container);
    }

    internal static unsafe void mfe(void* container)
    {
        StdAllocProxy(container);
    }

    /// <summary>
    /// Makes sure the container has its proxy.
    /// </summary>
    internal static unsafe void mfp(void* container)
    {
        if (*(void**)container == null)
        {
            StdAllocProxy(container);
        }
    }

    /// <summary>
    /// _Free_proxy: detaches the proxy's iterators and frees its 16 bytes.
    /// </summary>
    internal static unsafe void kqx(void* proxy)
    {
        if (proxy == null)
        {
            return;
        }
        byte* iterator = *(byte**)((byte*)proxy + 8);
        while (iterator != null)
        {
            byte* next = *(byte**)(iterator + 8);
            *(byte**)iterator = null;
            iterator = next;
        }
        delete(proxy, 16UL);
    }

    internal static unsafe void kqx(ulong proxy)
    {
        kqx((void*)proxy);
    }

    /// <summary>
    /// ~deque of the camera scan queue (with proxy): {proxy, map, map size, offset, size}. Every
    /// block of the map is freed, then the map, then the proxy.
    /// </summary>
    internal static unsafe void hcs(void* deque)
    {
        ulong* d = (ulong*)deque;
        void** map = (void**)d[1];
        ulong mapSize = d[2];
        if (map != null)
        {
            for (ulong i = 0; i < mapSize; i++)
            {
                if (map[i] != null)
                {
                    delete(map[i], 16UL);
                }
            }
            StdDeallocate(map, mapSize * 8UL);
        }
        d[1] = 0UL;
        d[2] = 0UL;
        d[3] = 0UL;
        d[4] = 0UL;
        kqx((void*)d[0]);
        d[0] = 0UL;
    }

    // --- owned pointers (unique_ptr / default_delete) ---------------------------------------------

    /// <summary>
    /// default_delete of an 8-byte value.
    /// </summary>
    internal static unsafe void llc(void* pointer)
    {
        delete(pointer, 8UL);
    }

    /// <summary>
    /// Deleting destructors of owned objects whose members need no teardown: the storage is
    /// freed.
    /// </summary>
    internal static unsafe void mmo(void* pointer)
    {
        delete(pointer);
    }

    internal static unsafe void mmo(ulong pointer)
    {
        mmo((void*)pointer);
    }

    internal static unsafe void moq(void* pointer)
    {
        delete(pointer);
    }

    internal static unsafe void moq(ulong pointer)
    {
        moq((void*)pointer);
    }

    internal static unsafe void nas(ulong pointer)
    {
        delete((void*)pointer);
    }

    internal static unsafe void nfr(void* pointer)
    {
        delete(pointer);
    }

    internal static unsafe void nfr(ulong pointer)
    {
        nfr((void*)pointer);
    }

    internal static unsafe void njr(ulong pointer)
    {
        delete((void*)pointer);
    }

    /// <summary>
    /// delete[] of a buffer owned by a marshal context or a unique_ptr.
    /// </summary>
    internal static unsafe void osy(void* pointer)
    {
        delete(pointer);
    }

    internal static unsafe void osy(ulong pointer)
    {
        osy((void*)pointer);
    }

    /// <summary>
    /// ~Fat32FileRecord: the record's long name (a wide string at byte 0) is freed; the rest
    /// of its 216 bytes are plain values.
    /// </summary>
    internal static unsafe void mqz(Fat32FileRecord* record)
    {
        StdStringTidy(record, 2UL);
    }

    /// <summary>
    /// ~condition_variable: a Windows condition variable is one pointer-sized word that needs
    /// no release; it is reset.
    /// </summary>
    internal static unsafe void mli(void* condition)
    {
        *(void**)condition = null;
    }

    /// <summary>
    /// ~error_category of the generic/system categories: the 24-byte object keeps its vtable
    /// word and its address tag, which are cleared before the storage is freed.
    /// </summary>
    internal static unsafe void mlk(void* category, long storage)
    {
        if (storage != 0)
        {
            NativeMemory.Clear((void*)storage, 24);
        }
    }

    // --- std::regex node builder -------------------------------------------------------------------

    // _Node_base (x64): vtable 0, kind 8, flags 12, next 16, previous 24.
    private const int RegexNodeKind = 8;
    private const int RegexNodeFlags = 12;
    private const int RegexNodeNext = 16;
    private const int RegexNodePrevious = 24;
    private const int RegexNodeStringKind = 6;

    /// <summary>
    /// _Node_class(type, flags): an 80-byte character-class node.
    /// </summary>
    internal static unsafe std.adi* ngw(std.adi* node, std._Node_type type, std._Node_flags flags)
    {
        NativeMemory.Clear(node, 80);
        *(int*)((byte*)node + RegexNodeKind) = (int)type;
        *(int*)((byte*)node + RegexNodeFlags) = (int)flags;
        return node;
    }

    /// <summary>
    /// _Node_str(flags): a 48-byte literal-string node (kind _N_str).
    /// </summary>
    internal static unsafe std.ads* ngx(std.ads* node, std._Node_flags flags)
    {
        NativeMemory.Clear(node, 48);
        *(int*)((byte*)node + RegexNodeKind) = RegexNodeStringKind;
        *(int*)((byte*)node + RegexNodeFlags) = (int)flags;
        return node;
    }

    /// <summary>
    /// _Builder::_Add_node: links the node after the current one and makes it current. The
    /// builder starts with the root (at 0) and the current node (at 8).
    /// </summary>
    internal static unsafe void nct(std.ade* builder, std._Node_base* node)
    {
        byte** b = (byte**)builder;
        byte* current = b[1];
        *(byte**)((byte*)node + RegexNodeNext) = null;
        *(byte**)((byte*)node + RegexNodePrevious) = current;
        if (current != null)
        {
            *(byte**)(current + RegexNodeNext) = (byte*)node;
        }
        else
        {
            b[0] = (byte*)node;
        }
        b[1] = (byte*)node;
    }

    /// <summary>
    /// _Destroy_node(first, stop): frees the chain of nodes from first up to stop (exclusive).
    /// </summary>
    internal static unsafe void msk(ulong first, ulong stop)
    {
        byte* node = (byte*)first;
        while (node != null && node != (byte*)stop)
        {
            byte* next = *(byte**)(node + RegexNodeNext);
            delete(node);
            node = next;
        }
    }
}
