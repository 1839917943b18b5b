/*
 * Abstract base for syntax tree nodes. It keeps an ordered child list, sets parent links in
 * AddChild, and works out depth by walking up the parents. It shares one type visitor across a
 * whole tree: SetTypeVisitor climbs to the root and pushes the visitor down recursively.
 * GetHashNodeWithChildren builds an XxHash3 value from the runtime type name and HashFields, then
 * folds in each child's hash in GetOrderedChildren order. GetHashNode instead mixes in start
 * position and depth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;




namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;




public abstract partial class ASTNode : IASTNode
{
    #region Base ASTNode
        
    private readonly List<IASTNode> _children = [];



    public TypeASTNodeEnum Type { get; private set; }

    public IASTNode? Parent { get; protected internal set; }
    public IReadOnlyCollection<IASTNode>? Children { get { return _children.AsReadOnly(); } }
        
        
            
    /// <summary>
    /// Computed on every read by walking the parent chain: a root returns 1, and a grandchild of
    /// the root returns 3.
    /// </summary>
    public int Level
    {
        get
        {
            if (Parent != null)
                return Parent.Level + 1;

            return 1;
        }
    }
        
    public void SetParent(IASTNode node) { Parent = node; }
        
        
        
            
            
              
            
    /// <summary>
    /// A node that already has a parent is not removed from that parent's list; only its Parent
    /// reference is overwritten.
    /// </summary>
    public void AddChild(IASTNode node)
    {
        node.SetParent(this);
        _children.Add(node);
    }
        
    public void AddChildren(IEnumerable<IASTNode> nodes)
    {
        foreach (IASTNode node in nodes)
        {
            AddChild(node);
        }
    }
    #endregion
        
        
        
    protected ASTNode(TypeASTNodeEnum type, 
        IASTNodeTypeVisitor? nodeTypeVisitor,
        int startPositionSymbol)
    {
        Type = type;
        Parent = null;
        // A null visitor falls back to a new ASTNodeTypeVisitor.
        TypeVisitor = nodeTypeVisitor ?? new ASTNodeTypeVisitor();
        StartPositionSymbol = startPositionSymbol;
    }
        
        
    protected ASTNode(TypeASTNodeEnum type, int startPositionSymbol):
        this(type, new ASTNodeTypeVisitor(), startPositionSymbol)
    {
            
    }
        
    internal IASTNodeTypeVisitor TypeVisitor { get; private set; }
        
    /// <summary>
    /// Returns the root, not this node. The root and its descendants get the visitor only when the
    /// root derives from ASTNode.
    /// </summary>
    public virtual IASTNode SetTypeVisitor(IASTNodeTypeVisitor typeVisitor)
    {
        IASTNode? rootASTNode = this;

        while (rootASTNode.Parent != null)
        {
            rootASTNode = rootASTNode.Parent;
        }

        TypeVisitor = typeVisitor;

        if (rootASTNode is ASTNode astNode)
        {
            astNode.TypeVisitor = typeVisitor;
            astNode.SetTypeVisitorChildren();
        }

        return rootASTNode;
    }
        
    protected virtual void SetTypeVisitorChildren()
    {
        if (Children is { Count: > 0 })
        {
            // The foreach casts every child to ASTNode, so a child that is not an ASTNode throws
            // InvalidCastException.
            foreach (ASTNode childItem in Children)
            {
                if (childItem == null) 
                    continue;

                childItem.TypeVisitor = TypeVisitor;

                childItem.SetTypeVisitorChildren();
            }
        }
    }
        

        
    public int  StartPositionSymbol {  get; }
        


    public abstract ASTNodeType GetASTNodeType();
    public abstract void Access([NotNull] IASTTreeVisitor visitor);
    public abstract int CompareTo(IASTNode? other);
}

public abstract partial class ASTNode
{
    #region Hash
    
    /// <summary>
    /// The base returns children in insertion order; overrides decide the order in which child
    /// hashes are mixed.
    /// </summary>
    protected virtual IReadOnlyCollection<IASTNode>? GetOrderedChildren()
    {
        return _children;
    }


    private UInt64 GetAllHash()
    {
        var h = ComputeBaseHash();

        var children = GetOrderedChildren();

        // Starts from this node's base hash and mixes in each child's recursive hash in turn. A
        // leaf returns its base hash unchanged.
        return children.Aggregate(h, (current, child) =>
            MixHash(current, ((ASTNode)child).GetAllHash()));
    }


    public UInt64 GetHashNodeWithChildren()
    {
        return GetAllHash();
    }
        
    public UInt64 GetHashNode()
    {
        return ComputeUniqueHash();
    }

    private UInt64 ComputeUniqueHash()
    {
        var h = ComputeBaseHash();
        h = MixHash(h, XxHash3.HashToUInt64(BitConverter.GetBytes(StartPositionSymbol)));
        h = MixHash(h, XxHash3.HashToUInt64(BitConverter.GetBytes(Level)));
        return h;
    }

    private UInt64 ComputeBaseHash()
    {
        var h1 = XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(GetType().Name));
        var h2 = HashFields();

        // Bytes 0 to 7 hold the type-name hash and bytes 8 to 15 hold HashFields, both in native
        // byte order, and the 16 bytes are hashed again.
        Span<byte> bytes = stackalloc byte[16];

        MemoryMarshal.Write(bytes, in h1);

        MemoryMarshal.Write(
            bytes[8..],
            in Unsafe.AsRef(in h2));

        return XxHash3.HashToUInt64(bytes);
    }

    /// <summary>
    /// The base contributes 0, so nodes of the same type hash alike unless a derived class
    /// overrides this.
    /// </summary>
    protected virtual UInt64 HashFields()
    {
        return 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected static UInt64 MixHash(UInt64 h1, UInt64 h2)
    {
        // Arithmetic wraps modulo 2^64 in the default unchecked context. The mix is
        // order-dependent: MixHash(a, b) generally differs from MixHash(b, a).
        return (h1 ^ (h2 * 11400714819323198485UL)) + (h1 << 6) + (h1 >> 2);
    }

    #endregion
}
