using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis.CSharp;

namespace Z.Expressions.CodeAnalysis
{
    /// <summary>
    /// A node of the tree ExpressionParser builds and ConstantFolder compiles. A node made from a
    /// token keeps that token and its kind; a container node (BinaryContainer, UnaryContainer,
    /// GroupContainer...) has a kind and children only.
    /// </summary>
    public class SyntaxNode
    {
        public SyntaxNode(TokenInfo token)
        {
            Token = token;
            Kind = token.Kind;
        }

        public SyntaxNode(SyntaxKind kind)
        {
            Kind = kind;
        }

        public SyntaxNode(SyntaxKind kind, List<SyntaxNode> nodes)
        {
            Kind = kind;
            Nodes = nodes;
        }

        public SyntaxKind Kind;

        public TokenInfo Token;

        /// <summary>The children of a container, a statement list, the catches of a try or the sections of a switch.</summary>
        public List<SyntaxNode> Nodes;

        /// <summary>Left operand of an operator; the prefix operators of a UnaryContainer; the declared type before a name.</summary>
        public SyntaxNode Left;

        /// <summary>Right operand of an operator; the suffixes of a UnaryContainer; an else, finally or default branch.</summary>
        public SyntaxNode Right;

        /// <summary>The operand of a UnaryContainer, the value of return/throw/await, or the braced body of a statement.</summary>
        public SyntaxNode Body;

        /// <summary>The group in parentheses, brackets or angle brackets that follows a keyword, a call or a type.</summary>
        public SyntaxNode Arguments;

        /// <summary>The container (BinaryContainer or UnaryContainer) this operator belongs to.</summary>
        public SyntaxNode Container;

        /// <summary>The topmost operator of a BinaryContainer.</summary>
        public SyntaxNode Root;

        /// <summary>The operator added last to a BinaryContainer, where the next operator starts its climb.</summary>
        public SyntaxNode LastOperator;

        /// <summary>The operator this operator is the operand of, inside one BinaryContainer.</summary>
        public SyntaxNode OperatorParent;

        public int Precedence;

        /// <summary>Set once a node has been taken into a larger node, so it is not reported as left over.</summary>
        public bool IsHandled;

        /// <summary>Set once a statement is complete (';', a block, or the end of the input).</summary>
        public bool IsTerminated;

        /// <summary>A '?' followed the type name.</summary>
        public bool IsNullable;

        /// <summary>A statement-level comma list had a number right after "number,".</summary>
        public bool HasAdjacentNumbers;

        public TokenInfo AdjacentNumberToken;

        /// <summary>For a PendingExpression: completes the binary operator once its right operand is known.</summary>
        public Func<SyntaxNode, SyntaxNode> Resolve;

        /// <summary>For a ResolvedExpression: the expression already compiled for a node.</summary>
        public Expression CompiledExpression;

        /// <summary>The last member segment that type resolution consumed, when it stopped partway.</summary>
        public SyntaxNode RemainingSyntaxNode;

        public SyntaxNode Clone()
        {
            return (SyntaxNode)MemberwiseClone();
        }

        /// <summary>
        /// A copy whose suffix list is its own, so that suffixes attached to the copy by a failed
        /// parse attempt do not reach the original.
        /// </summary>
        public SyntaxNode CloneWithArguments()
        {
            var clone = Clone();

            if (Right != null)
            {
                clone.Right = Right.Clone();
                if (Right.Nodes != null)
                    clone.Right.Nodes = new List<SyntaxNode>(Right.Nodes);
            }

            return clone;
        }

        /// <summary>The token's text, e.g. the name of a member in an initializer.</summary>
        public override string ToString()
        {
            return Token != null ? Token.ToString() : Kind.ToString();
        }
    }
}
