namespace ZaldeTec.Formulas.AST.BaseASTNode;

using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Базовый класс для остальных узлов древа
/// </summary>
public abstract class ASTNode : IASTNode, IMetaInfo, IComparable<IASTNode>
{
    private readonly List<IASTNode> _children = new();
    internal IASTNodeTypeVisitor TypeVisitor { get; private set; }

    public virtual IASTNode SetTypeVisitor(IASTNodeTypeVisitor typeVisitor)
    {
        // Walk up to the root so that a call on any node reaches the whole tree, not only the
        // subtree below this node.
        IASTNode node = this;
        while (node.Parent != null)
        {
            node = node.Parent;
        }

        // This node is assigned directly as well, so it gets the visitor even when its root is not
        // an ASTNode.
        TypeVisitor = typeVisitor;

        if (node as ASTNode != null)
        {
            ((ASTNode)node).TypeVisitor = typeVisitor;
            ((ASTNode)node).SetTypeVisitorChildren();    
        }

        // Returns the root rather than this node, so callers can keep working with the whole tree.
        return node;
    }

    protected virtual void SetTypeVisitorChildren()
    {
        if (Children != null && Children.Count > 0)
        {
            foreach (var child in Children)
            {
                // Null entries are skipped; every non-null child is cast to ASTNode, so a child of
                // another IASTNode type throws here.
                if (child != null)
                {
                    ((ASTNode)child).TypeVisitor = TypeVisitor;
                    ((ASTNode)child).SetTypeVisitorChildren();
                }
            }
        }
    }
    
    /// <summary>
    /// Тип который обрабатывается в узле, к примеру строка, число и.т.д.
    /// </summary>
    public TypeASTNodeEnum Type { get; private set; }
    
    /// <summary>
    /// Родительский узел
    /// </summary>
    public IASTNode? Parent { get; protected internal set; }
    
    /// <summary>
    /// Дочерние узлы
    /// </summary>
    public IReadOnlyCollection<IASTNode?> Children => _children.AsReadOnly();
    
    /// <summary>
    /// Уровень вложенности
    /// </summary>
    public int Level => Parent != null ? Parent.Level + 1 : 1;


    /// <summary>
    /// Сеттер для родительского узла
    /// </summary>
    /// <param name="node">Родительский узел</param>
    public void SetParent(IASTNode node)
    {
        Parent = node;
    } 
    
    /// <summary>
    /// Метод для добавления дочернего узла
    /// </summary>
    /// <param name="node">Дочерний узел</param>
    public void AddChild(IASTNode node)
    {
        // The parent is set before the child is added, so Level and the root walk in
        // SetTypeVisitor are right as soon as the node is in the list.
        node.SetParent(this);
        _children.Add(node);
    }
    
    /// <summary>
    /// Меnод для добавления набора дочерних узлов
    /// </summary>
    /// <param name="nodes">Набор дочерних узлов</param>
    public void AddChildren(IEnumerable<IASTNode> nodes)
    {
        foreach (var node in nodes)
        {
            AddChild(node);
        }
    } 
    
    /// <summary>
    /// Конструктор узла
    /// </summary>
    /// <param name="type">Тип узла</param>
    /// <param name="nodeTypeVisitor">Посетитель, определяющий тип результата узла</param>
    /// <param name="startPositionSymbol">
    /// Позиция в строке исходного кода, с которой начинается это выражение.
    /// </param>
    protected ASTNode(TypeASTNodeEnum type, IASTNodeTypeVisitor nodeTypeVisitor, int startPositionSymbol)
    {
        Type = type;
        Parent = null;
        // A null visitor falls back to the default ASTNodeTypeVisitor, so TypeVisitor is never
        // null after construction.
        TypeVisitor = nodeTypeVisitor != default ? nodeTypeVisitor : new ASTNodeTypeVisitor();
        StartPositionSymbol = startPositionSymbol;
    }

    protected ASTNode(TypeASTNodeEnum type, int startPositionSymbol) : this(type, new ASTNodeTypeVisitor(),
        startPositionSymbol)
    {
    }

    /// <summary>
    /// Позиция в строке исходного кода, с которой начинается это выражение.
    /// </summary>
    public int StartPositionSymbol { get; }

    /// <inheritdoc />
    public abstract ZaldeTec.Core.Enums.ASTNodeType GetASTNodeType();

    #region Методы для расчета хэша

    /// <summary>
    /// Override to give children a canonical order, so trees that differ only in the order of equal
    /// operands hash the same.
    /// </summary>
    protected virtual IReadOnlyCollection<IASTNode?> GetOrderedChildren() => Children;

    private ulong GetAllHash()
    {
        var result = ComputeBaseHash();
        // Hashes are folded parent-first and child by child in order, so swapping two children
        // changes the result unless GetOrderedChildren sorts them.
        return GetOrderedChildren().Aggregate(result,
            (current, child) => MixHash(current, ((ASTNode)child!).GetAllHash())
        );
    }
    
    /// <summary>
    /// Считает хеш дерева
    /// </summary>
    public ulong GetHashNodeWithChildren()
    {
        return GetAllHash();
    }
    
    /// <summary>
    /// Считает уникальный хеш узла
    /// </summary>
    public ulong GetHashNode()
    {
        return ComputeUniqueHash();
    }

    private ulong ComputeUniqueHash()
    {
        // Unlike the subtree hash, this one mixes in the start position and depth, so two
        // identical expressions at different places in the formula get different hashes.
        return MixHash(
            MixHash(ComputeBaseHash(), System.IO.Hashing.XxHash3.HashToUInt64(BitConverter.GetBytes(StartPositionSymbol))),
            System.IO.Hashing.XxHash3.HashToUInt64(BitConverter.GetBytes(Level))
        );
    }

    private ulong ComputeBaseHash()
    {
        // The runtime class name is hashed, so renaming a node class changes every hash built from
        // it.
        var typeHash = System.IO.Hashing.XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(this.GetType().Name));
        // Sixteen bytes hold the type hash in the first eight and the field hash in the last
        // eight, and are then hashed together.
        Span<byte> result = stackalloc byte[2 * sizeof(ulong)];
        MemoryMarshal.Write(result, in typeHash);
        ref var resultRef = ref result;
        var resultSpan = resultRef[sizeof(ulong)..];
        var fieldsHash = HashFields();
        MemoryMarshal.Write(resultSpan, in fieldsHash);

        return System.IO.Hashing.XxHash3.HashToUInt64(result);
    }

    /// <summary>
    /// Subclasses override this to include their own values; by default only the node type is
    /// hashed.
    /// </summary>
    protected virtual ulong HashFields() => default;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected static ulong MixHash(ulong h1, ulong h2) => (h1 ^ h2 * 11400714819323198485ul) + (h1 << 6) + (h1 >> 2);

    #endregion

    /// <summary>
    /// Принимает посетителя
    /// </summary>
    /// <param name="visitor">Посетитель</param>
    public abstract void Access([NotNull] IASTTreeVisitor visitor);

    public abstract int CompareTo(IASTNode other);
}
