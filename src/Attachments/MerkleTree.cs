using System.Security.Cryptography;

namespace WelroRo.Client.Attachments;

/// <summary>
/// The attachment Merkle tree (doc §16.2). A leaf is one chunk's hash; a node is its children's.
/// Domain separation: a chunk must never hash the same as a node, and the size is bound into the
/// root, or two different files could share an identifier.
/// </summary>
public static class MerkleTree
{
    public const int HashSize = 32;

    /// <summary>
    /// The 0x00 prefix keeps a chunk hash apart from a node hash (0x01) and the size binding
    /// (0x02).
    /// </summary>
    public static byte[] Leaf(ReadOnlySpan<byte> chunk)
    {
        var input = new byte[1 + chunk.Length];
        input[0] = 0x00;
        chunk.CopyTo(input.AsSpan(1));
        return SHA256.HashData(input);
    }

    private static byte[] Node(byte[] left, byte[] right)
    {
        var input = new byte[1 + HashSize + HashSize];
        input[0] = 0x01;
        left.CopyTo(input, 1);
        right.CopyTo(input, 33);
        return SHA256.HashData(input);
    }

    /// <summary>
    /// Ceiling division: 2,500,000 bytes in 1 MiB chunks gives 3 leaves; a size of 0 gives 0.
    /// </summary>
    public static int LeafCount(long size, int chunkSize) =>
        (int)((size + chunkSize - 1) / chunkSize);

    /// <summary>One pass, one chunk in memory (doc §16.2) — a 16 TB file must not cost 16 TB.</summary>
    public static List<byte[]> LeavesOf(Stream stream, int chunkSize)
    {
        var leaves = new List<byte[]>();
        var buffer = new byte[chunkSize];
        int got;
        // A short read is kept as the last chunk; the loop ends only when a read returns nothing.
        while ((got = ReadFully(stream, buffer)) > 0)
            leaves.Add(Leaf(buffer.AsSpan(0, got)));
        return leaves;
    }

    public static byte[] Root(IReadOnlyList<byte[]> leaves)
    {
        // An empty file has no root, so callers must not build an id for zero bytes.
        if (leaves.Count == 0) throw new ArgumentException("No leaves.", nameof(leaves));
        var level = leaves.ToList();
        while (level.Count > 1) level = NextLevel(level);
        return level[0];
    }

    /// <summary>The proof for one chunk: its siblings, bottom to top. Where a node has a single
    /// child, that child is promoted and contributes no sibling (doc §16.2).</summary>
    public static List<byte[]> Proof(IReadOnlyList<byte[]> leaves, int index)
    {
        if (index < 0 || index >= leaves.Count) throw new ArgumentOutOfRangeException(nameof(index));
        var proof = new List<byte[]>();
        var level = leaves.ToList();
        var i = index;
        while (level.Count > 1)
        {
            // The sibling is the other index of the pair; an odd last node has none and is
            // promoted unchanged.
            var sibling = i ^ 1;
            if (sibling < level.Count) proof.Add(level[sibling]);
            level = NextLevel(level);
            // Example with 5 leaves and index 4: the level sizes run 5, 3, 2, 1 and only the final
            // step adds a sibling.
            i /= 2;
        }
        return proof;
    }

    /// <summary>The content id: the tree root bound to the size.</summary>
    public static byte[] ContentId(IReadOnlyList<byte[]> leaves, long size) => Bind(Root(leaves), size);

    private static byte[] Bind(byte[] treeRoot, long size)
    {
        var input = new byte[1 + 8 + 32];
        input[0] = 0x02;
        // The size is written in machine byte order, little-endian on common platforms; ids only
        // match between hosts with the same order.
        BitConverter.GetBytes(size).CopyTo(input, 1);
        treeRoot.CopyTo(input.AsSpan(9));
        return SHA256.HashData(input);
    }

    /// <summary>Recomputes the root from one chunk and its proof. The chunk is viewed, never hashed
    /// whole (doc §16.5); this is the whole point of sending a Merkle root and not a file hash.</summary>
    public static bool Verify(byte[] contentId, long size, int chunkSize, int index, byte[] leaf,
        IReadOnlyList<byte[]> proof)
    {
        // A zero or negative size cannot match, which also keeps LeafCount from yielding 0.
        if (size <= 0) return false;
        var computed = ComputeRoot(LeafCount(size, chunkSize), index, leaf, proof);
        return computed is not null && Bind(computed, size).AsSpan().SequenceEqual(contentId);
    }

    /// <summary>For the inner trees of a v2 container, whose root comes from the manifest and is
    /// already bound through the container (doc §16.3).</summary>
    public static bool VerifyTree(byte[] root, int leafCount, int index, byte[] leaf,
        IReadOnlyList<byte[]> proof)
    {
        var computed = ComputeRoot(leafCount, index, leaf, proof);
        return computed is not null && computed.AsSpan().SequenceEqual(root);
    }

    private static byte[]? ComputeRoot(int leafCount, int index, byte[] leaf, IReadOnlyList<byte[]> proof)
    {
        if (leafCount <= 0 || index < 0 || index >= leafCount) return null;
        var hash = leaf;
        var n = leafCount;
        var i = index;
        var used = 0;
        while (n > 1)
        {
            var sibling = i ^ 1;
            if (sibling < n)
            {
                // Each proof entry must be exactly 32 bytes; a short or missing one rejects the
                // chunk, not an exception.
                if (used >= proof.Count || proof[used].Length != HashSize) return null;
                // An even index is the left child, so the order of the two hashes follows the
                // position.
                hash = (i & 1) == 0 ? Node(hash, proof[used]) : Node(proof[used], hash);
                used++;
            }
            // Mirrors NextLevel: 5 nodes become 3, because the odd one is promoted.
            n = (n + 1) / 2;
            i /= 2;
        }
        return used == proof.Count ? hash : null;   // a surplus proof is as wrong as a short one
    }

    private static List<byte[]> NextLevel(List<byte[]> level)
    {
        var next = new List<byte[]>((level.Count + 1) / 2);
        for (var i = 0; i < level.Count; i += 2)
            next.Add(i + 1 < level.Count ? Node(level[i], level[i + 1]) : level[i]);
        return next;
    }

    private static int ReadFully(Stream s, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var got = s.Read(buffer, total, buffer.Length - total);
            if (got == 0) break;
            total += got;
        }
        return total;
    }
}
