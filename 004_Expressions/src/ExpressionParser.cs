/*
 * Turns a token stream read through SyntaxParser into SyntaxNode trees for a C#-like language.
 * ParseExpressionNode inspects the current token, often rewrites its Kind to a specific operator
 * kind and calls itself again, so the second pass builds the node. ParseExpressionSequence loops
 * over it and feeds each result back as left. Binary operators return pending nodes, which are
 * resolved in reverse once the last operand is parsed and folded into a BinaryContainer by
 * precedence. Right-associative operators parse their right side at once, and unary operators
 * gather in UnaryContainer lists. Token kinds and the parser position are changed in place, and a
 * null result ends a sequence or list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

/// <summary>
/// Keeps no state of its own: all progress lives in the SyntaxParser passed to each method and in
/// the SyntaxNodes being linked together.
/// </summary>
internal static class ExpressionParser
{
    /// <summary>
    /// True for token kinds that may sit inside a type name written between angle brackets:
    /// identifiers, the listed built-in type keywords, dots, array brackets and the nullable '?'.
    /// Commas and angle brackets themselves are handled by the callers.
    /// </summary>
    private static bool IsTypeNameToken(SyntaxKind kind)
    {
        return kind == SyntaxKind.Literal
            || kind == SyntaxKind.BoolKeyword
            || kind == SyntaxKind.ByteKeyword
            || kind == SyntaxKind.CharKeyword
            || kind == SyntaxKind.DecimalKeyword
            || kind == SyntaxKind.DoubleKeyword
            || kind == SyntaxKind.FloatKeyword
            || kind == SyntaxKind.IntKeyword
            || kind == SyntaxKind.LongKeyword
            || kind == SyntaxKind.ObjectKeyword
            || kind == SyntaxKind.SByteKeyword
            || kind == SyntaxKind.ShortKeyword
            || kind == SyntaxKind.StringKeyword
            || kind == SyntaxKind.UIntKeyword
            || kind == SyntaxKind.ULongKeyword
            || kind == SyntaxKind.UShortKeyword
            || kind == SyntaxKind.DotToken
            || kind == SyntaxKind.OpenBracketToken
            || kind == SyntaxKind.CloseBracketToken
            || kind == SyntaxKind.QuestionToken;
    }

    /// <summary>
    /// Decides whether '&lt;' starts the type arguments of a method call. It walks tokens from
    /// offset, tracks nesting, and answers true only when the '&gt;' closing the first level is
    /// directly followed by '('. The DotToken case passes 2 so the walk starts just after the
    /// '&lt;' in '.Name&lt;'. For '.Cast&lt;int&gt;(' it sees int, then '&gt;' bringing depth to 0,
    /// then '(', and returns true. For 'a.b &lt; c)' the ')' is no type token, so it returns false.
    /// </summary>
    internal static bool IsGenericMethodCallAhead(SyntaxParser parser, int offset = 0)
    {
        bool isMatch = true;
        int index = offset;
        // Starts at 1 because the opening '<' has already been passed.
        int depth = 1;
        while (isMatch)
        {
            TokenInfo token = parser.PeekToken(index);
            // Running out of tokens before the closing '>' means this is not a call.
            if (token == null)
            {
                isMatch = false;
            }
            else if (token.Kind == SyntaxKind.LessThanToken)
            {
                depth++;
            }
            else if (token.Kind == SyntaxKind.GreaterThanToken)
            {
                depth--;
                if (depth == 0)
                {
                    // The matching '>' has been reached, so the answer rests only on whether '('
                    // follows it.
                    index++;
                    token = parser.PeekToken(index);
                    return token != null && token.Kind == SyntaxKind.OpenParenToken;
                }
            }
            else if (token.Kind != SyntaxKind.CommaToken && !IsTypeNameToken(token.Kind))
            {
                // Any token other than a comma, an angle bracket or a type-name token ends the
                // scan as not generic.
                isMatch = false;
            }
            index++;
        }
        // Only reached after isMatch turned false, so every way out of the loop except the early
        // return yields false.
        return isMatch;
    }

    /// <summary>
    /// Lighter test that chooses between a generic type and a less-than comparison. It scans
    /// forward over type-name tokens and answers true at the first '&lt;', '&gt;' or ','. For 'a
    /// &lt; b + c' the '+' stops it with false. For 'List&lt;int&gt;' the scan from 'int' meets
    /// '&gt;' and returns true. A true answer can still be wrong; the LessThanToken case covers
    /// that by retrying.
    /// </summary>
    internal static bool IsGenericTypeAhead(SyntaxParser parser, int offset = 0)
    {
        bool isMatch = true;
        int index = offset;
        while (isMatch)
        {
            TokenInfo token = parser.PeekToken(index);
            if (token == null)
            {
                isMatch = false;
            }
            else if (token.Kind == SyntaxKind.LessThanToken || token.Kind == SyntaxKind.GreaterThanToken || token.Kind == SyntaxKind.CommaToken)
            {
                return true;
            }
            else if (!IsTypeNameToken(token.Kind))
            {
                isMatch = false;
            }
            index++;
        }
        return isMatch;
    }

    /// <summary>
    /// Decides what a '?' that is not '?.' or '?[' means. It returns true for a nullable type
    /// suffix, false for a ternary conditional, and null when only a trial parse can tell. It looks
    /// at the two tokens after the '?' and at whether a colon lies ahead.
    /// </summary>
    internal static bool? ClassifyNullableOrConditional(SyntaxParser parser, ParseOptions options, SyntaxNode left)
    {
        TokenInfo token = parser.PeekNextToken();
        // End of input right after '?' can only be a nullable suffix.
        if (token == null)
        {
            return true;
        }
        // A '?' followed by a closer, a semicolon or another '?' cannot open a ternary, as in
        // 'int?)', 'List<int?>' or 'int??'.
        if (token.Kind == SyntaxKind.CloseParenToken
            || token.Kind == SyntaxKind.CloseBracketToken
            || token.Kind == SyntaxKind.GreaterThanToken
            || token.Kind == SyntaxKind.SemicolonToken
            || token.Kind == SyntaxKind.QuestionToken)
        {
            return true;
        }

        // Recorded before the next peek replaces token: a brace or parenthesis after '?' could
        // open a ternary branch or something else.
        bool isGroupStart = token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenParenToken;
        // This is the second token after '?'. In 'int? x = 1' the '=' after the name marks a
        // declaration, so the '?' is nullable; ')', ',' and ';' there are read the same way.
        token = parser.PeekToken(1);
        if (token == null
            || token.Kind == SyntaxKind.CloseParenToken
            || token.Kind == SyntaxKind.EqualsToken
            || token.Kind == SyntaxKind.CommaToken
            || token.Kind == SyntaxKind.SemicolonToken)
        {
            return true;
        }
        // With no colon ahead there is no ternary to complete, so nullable is the only reading.
        if (!parser.HasTokenAhead(SyntaxKind.ColonToken))
        {
            return true;
        }
        // For 'a ? (b) : c' both readings stay possible. The
        // ConditionalExpressionOrNullableTypeExpression case settles it by parsing ahead.
        if (isGroupStart)
        {
            return null;
        }
        // Any other shape with a colon ahead, such as 'a ? b : c', is taken as a ternary.
        return false;
    }

    /// <summary>
    /// Parses one node starting at the current token. left is the node built just before; infix and
    /// postfix forms consume it and mark it handled. isStatement enables statement-only forms such
    /// as comma lists and empty statements. Many cases only rewrite the current token's Kind and
    /// recurse, so one operator passes through the switch twice. Returning null tells the enclosing
    /// sequence to end.
    /// </summary>
    internal static SyntaxNode ParseExpressionNode(SyntaxParser parser, ParseOptions options, SyntaxNode left, bool isStatement)
    {
        // End of input yields null, which ParseExpressionSequence reads as the end of the
        // sequence.
        if (parser.CurrentToken == null)
        {
            return null;
        }

        // An OnParse hook may claim the token first. When it sets Handled, its Result, even null,
        // is returned without consulting the switch.
        if (options != null && options.OnParse != null)
        {
            var hook = new ParseHook<SyntaxParser, SyntaxNode> { Parser = parser };
            options.OnParse(hook);
            if (hook.Handled)
            {
                return hook.Result;
            }
        }

        SyntaxNode node;
        switch (parser.CurrentToken.Kind)
        {
            case SyntaxKind.Literal:
            {
                string alias;
                // An identifier whose text is a key of the context's AliasKeywords becomes a call
                // named by the mapped value.
                if (parser.Context.AliasKeywords.Count > 0 && parser.Context.AliasKeywords.TryGetValue(parser.CurrentToken.Value, out alias))
                {
                    // Peeked before anything is consumed, so this is the token right after the
                    // alias identifier, and it decides how the arguments are read.
                    TokenInfo nextToken = parser.PeekNextToken();
                    // After an expression, the alias becomes a method call on that expression. The
                    // identifier is appended as a postfix member of left, renamed to the alias
                    // value and marked as a method access.
                    if (left != null)
                    {
                        node = ParsePostfixOperator(parser, options, left);
                        SyntaxNode member = node.Right.Nodes.Last();
                        member.Token.Value = alias;
                        member.Kind = SyntaxKind.MethodAccessExpression;
                        // If the alias is the last token, the call gets an empty argument list, so
                        // later stages always find Arguments set.
                        if (nextToken == null)
                        {
                            member.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                            break;
                        }
                        // Parenthesized arguments are read as a normal list.
                        if (nextToken.Kind == SyntaxKind.OpenParenToken)
                        {
                            ParseOptionalArguments(parser, options, member);
                            break;
                        }
                        // Otherwise the arguments follow without parentheses, one token each,
                        // separated by commas: 'x alias 1, 2' gives the arguments 1 and 2.
                        var memberArguments = new List<SyntaxNode>();
                        member.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, memberArguments);
                        memberArguments.Add(ParseTokenNode(parser));
                        while (parser.IsCurrentToken(SyntaxKind.CommaToken))
                        {
                            parser.MoveNext();
                            memberArguments.Add(ParseTokenNode(parser));
                        }
                        break;
                    }

                    // With no left expression, the alias stands alone and becomes a call by name,
                    // read in the same three ways.
                    node = ParseIdentifierNode(parser, left);
                    node.Kind = SyntaxKind.MethodVariableOrStaticMemberAccessExpression;
                    node.Token.Value = alias;
                    if (nextToken == null)
                    {
                        node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                        break;
                    }
                    if (nextToken.Kind == SyntaxKind.OpenParenToken)
                    {
                        ParseOptionalArguments(parser, options, node);
                        break;
                    }
                    var arguments = new List<SyntaxNode>();
                    node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, arguments);
                    arguments.Add(ParseTokenNode(parser));
                    while (parser.IsCurrentToken(SyntaxKind.CommaToken))
                    {
                        parser.MoveNext();
                        arguments.Add(ParseTokenNode(parser));
                    }
                    break;
                }
                // A plain identifier. When left exists, it becomes the node's Left and counts as
                // handled.
                node = ParseIdentifierNode(parser, left);
                break;
            }
            // Literals, keyword literals and the type keywords below are single-token leaves.
            case SyntaxKind.Hexadecimal:
            case SyntaxKind.Number:
            case SyntaxKind.String:
            case SyntaxKind.Real:
            case SyntaxKind.Char:
                node = ParseTokenNode(parser);
                break;
            case SyntaxKind.NullKeyword:
            case SyntaxKind.TrueKeyword:
            case SyntaxKind.FalseKeyword:
                node = ParseTokenNode(parser);
                break;
            case SyntaxKind.BoolKeyword:
            case SyntaxKind.ByteKeyword:
            case SyntaxKind.SByteKeyword:
            case SyntaxKind.ShortKeyword:
            case SyntaxKind.UShortKeyword:
            case SyntaxKind.IntKeyword:
            case SyntaxKind.UIntKeyword:
            case SyntaxKind.LongKeyword:
            case SyntaxKind.ULongKeyword:
            case SyntaxKind.DoubleKeyword:
            case SyntaxKind.FloatKeyword:
            case SyntaxKind.DecimalKeyword:
            case SyntaxKind.StringKeyword:
            case SyntaxKind.CharKeyword:
            case SyntaxKind.VoidKeyword:
            case SyntaxKind.ObjectKeyword:
                node = ParseTokenNode(parser);
                break;
            // 'as' shares precedence 9 with the relational operators and 'is', so 'a as T == b'
            // groups as '(a as T) == b'.
            case SyntaxKind.AsKeyword:
                node = ParseBinaryExpression(parser, options, left, 9);
                break;
            case SyntaxKind.AwaitKeyword:
                node = ParseKeywordExpression(parser, options);
                break;
            case SyntaxKind.BreakKeyword:
            {
                // 'break all' and 'break outer' span two tokens. The parser advances onto the
                // literal, gives it the combined kind and parses again, which lands in the
                // BreakAllKeyword or BreakOuterKeyword case. The break token itself is skipped.
                TokenInfo nextToken = parser.PeekNextToken();
                if (nextToken != null && nextToken.Kind == SyntaxKind.Literal && nextToken.Value == "all")
                {
                    parser.Advance();
                    parser.CurrentToken.Kind = SyntaxKind.BreakAllKeyword;
                    node = ParseExpressionNode(parser, options, left, isStatement);
                    break;
                }
                if (nextToken != null && nextToken.Kind == SyntaxKind.Literal && nextToken.Value == "outer")
                {
                    parser.Advance();
                    parser.CurrentToken.Kind = SyntaxKind.BreakOuterKeyword;
                    node = ParseExpressionNode(parser, options, left, isStatement);
                    break;
                }
                node = ParseJumpStatement(parser);
                break;
            }
            case SyntaxKind.CatchKeyword:
                node = ParseKeywordWithBlock(parser, options);
                break;
            // 'checked(expr)' is an expression with parenthesized arguments. 'checked' without a
            // parenthesis takes a block or statement instead.
            case SyntaxKind.CheckedKeyword:
                if (parser.IsNextToken(SyntaxKind.OpenParenToken))
                {
                    node = ParseParenthesizedKeyword(parser, options);
                    break;
                }
                node = ParseBareKeyword(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            // const, out and ref keep the keyword as a node and put the rest of the expression in
            // Right.
            case SyntaxKind.ConstKeyword:
                node = ParseTokenNode(parser);
                node.Right = ParseExpressionSequence(parser, options, false, null);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.ContinueKeyword:
                node = ParseJumpStatement(parser);
                break;
            case SyntaxKind.DefaultKeyword:
                node = ParseParenthesizedKeyword(parser, options);
                break;
            case SyntaxKind.DelegateKeyword:
                node = ParseKeywordWithBlock(parser, options);
                break;
            // For do-while, the body is parsed first. Then a while keyword is required, and the
            // loop condition in parentheses goes into Arguments.
            case SyntaxKind.DoKeyword:
                node = ParseBareKeyword(parser, options);
                parser.RequireToken(SyntaxKind.WhileKeyword, () => ParseErrorFactory.Create("Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken));
                ParseOptionalArguments(parser, options, node);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.ElseKeyword:
                node = ParseBareKeyword(parser, options);
                break;
            case SyntaxKind.FinallyKeyword:
                node = ParseBareKeyword(parser, options);
                break;
            case SyntaxKind.ForKeyword:
                node = ParseKeywordWithBlock(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.ForEachKeyword:
                node = ParseKeywordWithBlock(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.GotoKeyword:
                node = ParseTokenNode(parser);
                node.Right = ParseExpressionNode(parser, options, null, false);
                ParseOptionalSemicolon(parser, node);
                break;
            // The if condition goes into Arguments and the branch into Body. An else branch, if
            // present, is parsed as its own node into Right.
            case SyntaxKind.IfKeyword:
                node = ParseKeywordWithBlock(parser, options);
                if (parser.IsCurrentToken(SyntaxKind.ElseKeyword))
                {
                    // For 'else if', the else token is skipped, so the recursive call starts at
                    // 'if' and Right holds a nested if node, chaining the branches. A plain else
                    // goes through the ElseKeyword case.
                    if (parser.IsNextToken(SyntaxKind.IfKeyword))
                    {
                        parser.Advance();
                    }
                    node.Right = ParseExpressionNode(parser, options, null, false);
                }
                // The if node counts as a finished statement only when parsed in statement
                // position.
                node.IsTerminated = isStatement;
                break;
            case SyntaxKind.InKeyword:
                node = ParseRightAssociativeBinary(parser, options, left, 2);
                break;
            case SyntaxKind.IsKeyword:
            {
                // 'is not' becomes one operator: the parser moves onto 'not', which takes the
                // IsNotKeyword kind and serves as the operator token.
                TokenInfo nextToken = parser.PeekNextToken();
                if (nextToken != null && nextToken.Kind == SyntaxKind.NotKeyword)
                {
                    parser.MoveNext();
                    parser.CurrentToken.Kind = SyntaxKind.IsNotKeyword;
                }
                node = ParseBinaryExpression(parser, options, left, 9);
                break;
            }
            case SyntaxKind.NameofKeyword:
                node = ParseParenthesizedKeyword(parser, options);
                break;
            case SyntaxKind.NewKeyword:
            {
                // For new, the type name goes into Right, constructor or array arguments into
                // Arguments, and any initializer into Body.
                node = ParseTokenNode(parser);
                // The type-name parse stops at '(', '[' or '{'. It also stops at a dot followed by
                // a name and then one of those or '<'. Without that dot rule, the DotToken case
                // would classify '.Inner(' as a method call instead of part of the type.
                ParseOptions newOptions = ParseOptions.StopWhen(p =>
                    p.IsCurrentToken(SyntaxKind.OpenParenToken)
                    || p.IsCurrentToken(SyntaxKind.OpenBracketToken)
                    || p.IsCurrentToken(SyntaxKind.OpenBraceToken)
                    || (p.IsCurrentToken(SyntaxKind.DotToken) && parser.PeekToken(1) != null
                        && (parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken
                            || parser.PeekToken(1).Kind == SyntaxKind.OpenBracketToken
                            || parser.PeekToken(1).Kind == SyntaxKind.OpenBraceToken
                            || parser.PeekToken(1).Kind == SyntaxKind.LessThanToken)));
                node.Right = ParseExpressionSequence(parser, newOptions, false, null);

                // The stopped dot is turned into plain member access on the type parsed so far, so
                // 'new Outer.Inner(1)' keeps Inner as part of the type.
                if (parser.IsCurrentToken(SyntaxKind.DotToken) && parser.PeekToken(1) != null
                    && (parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken
                        || parser.PeekToken(1).Kind == SyntaxKind.OpenBracketToken
                        || parser.PeekToken(1).Kind == SyntaxKind.OpenBraceToken))
                {
                    parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    node.Right = ParseExpressionNode(parser, options, node.Right, false);
                }
                else if (parser.IsCurrentToken(SyntaxKind.DotToken) && parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.LessThanToken)
                {
                    // For 'new Outer.Inner<T>(...)', the member is appended the same way and then
                    // rekinded as a generic access that receives the type arguments. Its Nodes
                    // point at that argument list.
                    parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    node.Right = ParseExpressionNode(parser, options, node.Right, false);
                    SyntaxNode genericMember = node.Right.Right.Nodes.Last();
                    genericMember.Kind = SyntaxKind.MethodGenericAccessExpression;
                    ParseGenericArguments(parser, options, genericMember);
                    genericMember.Nodes = genericMember.Arguments.Nodes;
                }

                // Constructor arguments in parentheses or an array size in brackets are read next.
                if (parser.IsCurrentToken(SyntaxKind.OpenParenToken))
                {
                    ParseOptionalArguments(parser, options, node);
                }
                else if (parser.IsCurrentToken(SyntaxKind.OpenBracketToken))
                {
                    ParseBracketArguments(parser, options, node);
                }
                // The initializer is parsed with IsObjectInitializer, so nested braces inside it
                // become BodyExpression nodes. These options reach the statement list only because
                // node is a new node.
                if (parser.IsCurrentToken(SyntaxKind.OpenBraceToken))
                {
                    var initializerOptions = new ParseOptions();
                    initializerOptions.IsObjectInitializer = true;
                    ParseBlockOrStatement(parser, initializerOptions, node);
                }

                // Without a brace-initializer body, the rearrangements below do not apply.
                if (node.Body == null || node.Body.Kind != SyntaxKind.BodyContainer || node.Body.Nodes == null)
                {
                    break;
                }

                List<SyntaxNode> bodyNodes = node.Body.Nodes;
                // In '{ {1, 2}, {3, 4} }', the first inner body ends its statement, so the comma
                // list after it starts with a null slot: the body is [BodyExpression,
                // CommaContainer[null, {3, 4}]]. The first node is moved into that null slot,
                // leaving one CommaContainer holding both items.
                if (bodyNodes.Count == 2
                    && bodyNodes[0].Kind == SyntaxKind.BodyExpression
                    && bodyNodes[1].Kind == SyntaxKind.CommaContainer
                    && bodyNodes[1].Nodes != null
                    && bodyNodes[1].Nodes.Count > 0
                    && bodyNodes[1].Nodes[0] == null)
                {
                    SyntaxNode firstNode = bodyNodes[0];
                    bodyNodes.Remove(firstNode);
                    bodyNodes[0].Nodes.RemoveAt(0);
                    bodyNodes[0].Nodes.Insert(0, firstNode);
                }
                // A trailing comma, as in '{ a, b, }', leaves a null last item because the closing
                // brace yields no node, and that item is dropped. This runs after the previous
                // step, so both can apply to one initializer.
                if (bodyNodes.Count == 1
                    && bodyNodes[0].Kind == SyntaxKind.CommaContainer
                    && bodyNodes[0].Nodes != null
                    && bodyNodes[0].Nodes.Count > 0
                    && bodyNodes[0].Nodes.Last() == null)
                {
                    bodyNodes[0].Nodes.RemoveAt(bodyNodes[0].Nodes.Count - 1);
                }
                break;
            }
            case SyntaxKind.OutKeyword:
                node = ParseTokenNode(parser);
                node.Right = ParseExpressionSequence(parser, options, false, null);
                break;
            case SyntaxKind.PublicKeyword:
            case SyntaxKind.AddMethodKeyword:
            {
                // Method declaration. The leading keyword is skipped, then modifier keywords are
                // read until a return type remains. The name becomes a keyword-with-block node,
                // with parameters in Arguments and the body in Body. The return type goes in Left
                // and a second node for the name in Right. For 'public static int Add(int a) { ...
                // }', Left is int and Right is Add.
                parser.MoveNext();
                SyntaxNode returnType = ParseMemberChain(parser, options);
                while (returnType.Kind == SyntaxKind.PublicKeyword
                    || returnType.Kind == SyntaxKind.StaticKeyword
                    || returnType.Kind == SyntaxKind.VirtualKeyword
                    || returnType.Kind == SyntaxKind.OverrideKeyword
                    || returnType.Kind == SyntaxKind.AsyncKeyword
                    || returnType.Kind == SyntaxKind.PrivateKeyword
                    || returnType.Kind == SyntaxKind.InternalKeyword
                    || returnType.Kind == SyntaxKind.ProtectedKeyword)
                {
                    returnType = ParseMemberChain(parser, options);
                }
                TokenInfo nameToken = parser.CurrentToken;
                node = ParseKeywordWithBlock(parser, options);
                // The node is rekinded AddMethodKeyword and closed as a statement, so the sequence
                // loop does not extend it.
                node.Left = returnType;
                node.Right = new SyntaxNode(nameToken);
                node.Kind = SyntaxKind.AddMethodKeyword;
                MarkAsStatement(parser, node);
                break;
            }
            case SyntaxKind.RefKeyword:
                node = ParseTokenNode(parser);
                node.Right = ParseExpressionSequence(parser, options, false, null);
                break;
            case SyntaxKind.ReturnKeyword:
                node = ParseKeywordExpression(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.SizeOfKeyword:
                node = ParseParenthesizedKeyword(parser, options);
                break;
            case SyntaxKind.SwitchKeyword:
                node = ParseSwitchStatement(parser, options);
                break;
            case SyntaxKind.ThisKeyword:
                // The this token is consumed and replaced by a new ThisKeyword node whose Body is
                // the expression that follows.
                parser.MoveNext();
                node = new SyntaxNode(SyntaxKind.ThisKeyword);
                node.Body = ParseExpressionSequence(parser, options, false, null);
                break;
            case SyntaxKind.ThrowKeyword:
                node = ParseKeywordExpression(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.TryKeyword:
                // A try body is followed by any number of catch clauses collected in Nodes and an
                // optional finally in Right. Each clause is parsed through its own keyword case.
                node = ParseBareKeyword(parser, options);
                node.Nodes = new List<SyntaxNode>();
                while (parser.IsCurrentToken(SyntaxKind.CatchKeyword))
                {
                    node.Nodes.Add(ParseExpressionNode(parser, options, null, false));
                }
                if (parser.IsCurrentToken(SyntaxKind.FinallyKeyword))
                {
                    node.Right = ParseExpressionNode(parser, options, null, false);
                }
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.DefinedKeyword:
                node = ParseParenthesizedKeyword(parser, options);
                break;
            case SyntaxKind.TypeOfKeyword:
                node = ParseTypeOfExpression(parser, options);
                break;
            case SyntaxKind.UncheckedKeyword:
                if (parser.IsNextToken(SyntaxKind.OpenParenToken))
                {
                    node = ParseParenthesizedKeyword(parser, options);
                    break;
                }
                node = ParseBareKeyword(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.UsingKeyword:
                node = ParseKeywordWithBlock(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.WhileKeyword:
                node = ParseKeywordWithBlock(parser, options);
                ParseOptionalSemicolon(parser, node);
                break;
            // Declaration and unsafe-code keywords the language does not accept; each one throws.
            case SyntaxKind.LockKeyword:
            case SyntaxKind.PrivateKeyword:
            case SyntaxKind.InternalKeyword:
            case SyntaxKind.ProtectedKeyword:
            case SyntaxKind.StaticKeyword:
            case SyntaxKind.ReadOnlyKeyword:
            case SyntaxKind.SealedKeyword:
            case SyntaxKind.FixedKeyword:
            case SyntaxKind.StackAllocKeyword:
            case SyntaxKind.VolatileKeyword:
            case SyntaxKind.OverrideKeyword:
            case SyntaxKind.AbstractKeyword:
            case SyntaxKind.VirtualKeyword:
            case SyntaxKind.EventKeyword:
            case SyntaxKind.ExternKeyword:
            case SyntaxKind.ParamsKeyword:
            case SyntaxKind.BaseKeyword:
            case SyntaxKind.NamespaceKeyword:
            case SyntaxKind.ClassKeyword:
            case SyntaxKind.StructKeyword:
            case SyntaxKind.InterfaceKeyword:
            case SyntaxKind.EnumKeyword:
            case SyntaxKind.UnsafeKeyword:
            case SyntaxKind.OperatorKeyword:
            case SyntaxKind.ExplicitKeyword:
            case SyntaxKind.ImplicitKeyword:
                node = ThrowUnsupportedKeyword(parser);
                break;
            // Closers produce null, which ends the current sequence so the method that opened the
            // group can consume the closer.
            case SyntaxKind.CloseParenToken:
            case SyntaxKind.CloseBraceToken:
            case SyntaxKind.CloseBracketToken:
                node = ParseNothing(parser);
                break;
            case SyntaxKind.ColonToken:
                // AllowNamedArguments is set only by ParseCallArguments. Inside call parentheses,
                // 'name: value' becomes a right-associative pair at precedence 2, parsed with no
                // options.
                if (options != null && options.AllowNamedArguments)
                {
                    node = ParseRightAssociativeBinary(parser, null, left, 2);
                    break;
                }
                // Elsewhere, the colon becomes a node holding the preceding expression in Left, as
                // for a goto label, and may end with a semicolon.
                node = ParseIdentifierNode(parser, left);
                ParseOptionalSemicolon(parser, node);
                break;
            case SyntaxKind.CommaToken:
                // Outside statement position, a comma ends the current item and yields null, so
                // each item of a list is parsed separately.
                if (!isStatement)
                {
                    node = ParseNothing(parser);
                    break;
                }
                // In statement position, the items gather in one CommaContainer starting with
                // left, which is null when nothing came before the comma. Each further item is
                // parsed in expression mode, so it stops at the next comma, which the loop then
                // takes.
                node = new SyntaxNode(SyntaxKind.CommaContainer, new List<SyntaxNode> { left });
                if (left != null)
                {
                    left.IsHandled = true;
                }
                while (parser.IsCurrentToken(SyntaxKind.CommaToken))
                {
                    parser.Advance();
                    SyntaxNode item = ParseExpressionSequence(parser, options, false, null);
                    node.Nodes.Add(item);
                }
                break;
            case SyntaxKind.DotToken:
                // The dot is classified by the tokens after the member name: '.Name(' is a method
                // call, '.Name<...>(' a generic method call, and anything else plain member
                // access. PeekToken(1) is the token after the name.
                parser.CurrentToken.Kind = parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken
                    ? SyntaxKind.MethodAccessExpression
                    : parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.LessThanToken && IsGenericMethodCallAhead(parser, 2)
                        ? SyntaxKind.MethodGenericAccessExpression
                        : SyntaxKind.SimpleMemberAccessExpression;
                // Inside a generic argument list, a dotted name followed by '<' is kept as a type
                // path rather than a generic method.
                if (options != null && options.IsGenericArgumentList && parser.CurrentToken.Kind == SyntaxKind.MethodGenericAccessExpression)
                {
                    parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
                }
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.EqualsToken:
                // When UseEqualsAssignmentAsEqualsOperator is set in the context, a single '='
                // compares instead of assigning. isStatement is passed through in both forms.
                if (parser.Context.UseEqualsAssignmentAsEqualsOperator)
                {
                    parser.CurrentToken.Kind = SyntaxKind.EqualsExpression;
                    node = ParseExpressionNode(parser, options, left, isStatement);
                    break;
                }
                parser.CurrentToken.Kind = SyntaxKind.SimpleAssignmentExpression;
                node = ParseExpressionNode(parser, options, left, isStatement);
                break;
            case SyntaxKind.ExclamationToken:
                parser.CurrentToken.Kind = SyntaxKind.LogicalNotExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.GreaterThanToken:
                // Two adjacent '>' tokens become one right shift. The second token takes the value
                // '>>' and the shift kind, and the first is skipped.
                if (parser.PeekNextToken().Kind == SyntaxKind.GreaterThanToken)
                {
                    parser.Advance();
                    parser.CurrentToken.Value = ">>";
                    parser.CurrentToken.Kind = SyntaxKind.RightShiftExpression;
                    node = ParseExpressionNode(parser, options, left, false);
                    break;
                }
                parser.CurrentToken.Kind = SyntaxKind.GreaterThanExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.LessThanToken:
            {
                // The kind is guessed with IsGenericTypeAhead and recorded together with the
                // position, so a failed generic parse can be undone. If the generic attempt throws
                // anything, the parser rewinds to the '<', marks it as less-than and parses again.
                // A failure of the less-than reading is rethrown.
                parser.CurrentToken.Kind = IsGenericTypeAhead(parser, 0) ? SyntaxKind.GenericTypeExpression : SyntaxKind.LessThanExpression;
                SyntaxKind chosenKind = parser.CurrentToken.Kind;
                int position = parser.Position;
                try
                {
                    node = ParseExpressionNode(parser, options, left, false);
                }
                catch
                {
                    if (chosenKind == SyntaxKind.GenericTypeExpression)
                    {
                        parser.ResetPosition(position);
                        parser.CurrentToken.Kind = SyntaxKind.LessThanExpression;
                        node = ParseExpressionNode(parser, options, left, false);
                    }
                    else
                    {
                        throw;
                    }
                }
                break;
            }
            case SyntaxKind.MinusMinusToken:
                // '--', and the '-', '+' and '++' cases below, choose the prefix form or the
                // infix/postfix form by whether an expression comes before. '-a' is unary minus,
                // 'a - b' is subtraction, 'a--' is post-decrement.
                parser.CurrentToken.Kind = left == null ? SyntaxKind.PreDecrementExpression : SyntaxKind.PostDecrementExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.MinusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.UnaryMinusExpression : SyntaxKind.SubtractExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.OpenBraceToken:
                // The kind of '{' depends on context. Inside an object initializer it opens a
                // nested BodyExpression. In statement position it is ambiguous when a number
                // follows, otherwise a body. In an expression, '{ 0 }' with exactly one number is
                // a ParameterExpression, anything else a body.
                if (options != null && options.IsObjectInitializer)
                {
                    parser.CurrentToken.Kind = SyntaxKind.BodyExpression;
                }
                else if (isStatement)
                {
                    parser.CurrentToken.Kind = parser.IsNextToken(SyntaxKind.Number)
                        ? SyntaxKind.AnonymousBodyOrParameterExpression
                        : SyntaxKind.AnonymousBodyContainer;
                }
                else
                {
                    parser.CurrentToken.Kind = parser.IsNextToken(SyntaxKind.Number) && parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.CloseBraceToken
                        ? SyntaxKind.ParameterExpression
                        : SyntaxKind.BodyExpression;
                }
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.OpenBracketToken:
                parser.CurrentToken.Kind = SyntaxKind.IndexAccessExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.OpenParenToken:
                // With nothing before it, '(' opens a parenthesized part whose contents are parsed
                // into the paren node's Arguments. What follows the ')' decides between group,
                // lambda parameters and cast.
                if (left == null)
                {
                    left = new SyntaxNode(parser.CurrentToken);
                    ParseOptionalArguments(parser, options, left);
                    // If input ends after ')', the contents are a plain group.
                    if (parser.CurrentToken == null)
                    {
                        node = left.Arguments;
                        node.Kind = SyntaxKind.GroupContainer;
                        break;
                    }
                    // For '(a, b) => ...', the paren node stays as left so the lambda case uses it
                    // as the parameter list.
                    if (parser.CurrentToken.Kind == SyntaxKind.SimpleLambdaExpression)
                    {
                        node = ParseExpressionNode(parser, options, left, false);
                        break;
                    }
                    // A cast is assumed when an operand-like token follows directly: '(int)x',
                    // '(T)(y)' or '(string)null'. An operator such as '-' after ')' makes it a
                    // group, so '(a) - b' is a subtraction.
                    SyntaxKind followingKind = parser.CurrentToken.Kind;
                    if (followingKind == SyntaxKind.Literal
                        || followingKind == SyntaxKind.OpenParenToken
                        || followingKind == SyntaxKind.Hexadecimal
                        || followingKind == SyntaxKind.Number
                        || followingKind == SyntaxKind.Real
                        || followingKind == SyntaxKind.Char
                        || followingKind == SyntaxKind.String
                        || followingKind == SyntaxKind.NullKeyword)
                    {
                        node = left;
                        node.Kind = SyntaxKind.CastExpression;
                        node = ParseCastOperand(parser, options, null, node);
                        break;
                    }
                    // Otherwise the contents become a GroupContainer.
                    node = left.Arguments;
                    node.Kind = SyntaxKind.GroupContainer;
                    break;
                }
                // After an expression, '(' is a call. A bare identifier, an identifier with only
                // prefix operators, or one whose only postfix is a generic type list is called by
                // name through the MethodVariableOrStaticMemberAccessExpression case. So '-Foo(1)'
                // calls Foo and keeps the minus outside. Any other left expression gets
                // MethodAccessExpression.
                parser.CurrentToken.Kind = left.Kind == SyntaxKind.Literal
                    || (left.Kind == SyntaxKind.UnaryContainer && left.Body.Kind == SyntaxKind.Literal && left.Right == null)
                    || (left.Kind == SyntaxKind.UnaryContainer && left.Right != null && left.Right.Nodes != null && left.Right.Nodes.Count == 1 && left.Right.Nodes[0].Kind == SyntaxKind.GenericTypeExpression)
                    ? SyntaxKind.MethodVariableOrStaticMemberAccessExpression
                    : SyntaxKind.MethodAccessExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.PlusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.UnaryPlusExpression : SyntaxKind.AddExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.PlusPlusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.PreIncrementExpression : SyntaxKind.PostIncrementExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.QuestionToken:
            {
                // For '?.' and '?[', the parser moves onto the '.' or '[' and rekinds it, so the
                // '?' token is skipped.
                TokenInfo nextToken = parser.PeekNextToken();
                if (nextToken != null && nextToken.Kind == SyntaxKind.DotToken)
                {
                    parser.MoveNext();
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalMemberAccessExpression;
                    node = ParseExpressionNode(parser, options, left, false);
                    break;
                }
                if (nextToken != null && nextToken.Kind == SyntaxKind.OpenBracketToken)
                {
                    parser.MoveNext();
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalIndexAccessExpression;
                    node = ParseExpressionNode(parser, options, left, false);
                    break;
                }
                // A plain '?' uses the three-way classification. A null answer sends it to the
                // case that decides by parsing ahead.
                bool? isNullableType = ClassifyNullableOrConditional(parser, options, left);
                if (isNullableType.HasValue)
                {
                    parser.CurrentToken.Kind = isNullableType.Value ? SyntaxKind.NullableTypeExpression : SyntaxKind.ConditionalExpression;
                }
                else
                {
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalExpressionOrNullableTypeExpression;
                }
                node = ParseExpressionNode(parser, options, left, false);
                break;
            }
            case SyntaxKind.SemicolonToken:
                // In statement position, a semicolon closes left or forms an empty statement.
                // Inside an expression it just ends the sequence.
                node = isStatement ? ParseEmptyStatement(parser, left) : ParseNothing(parser);
                break;
            case SyntaxKind.TildeToken:
                // In statement position, '~' gets the combined DisposeTypeOrBitwiseNotExpression
                // kind. Both kinds are parsed as prefix operators.
                parser.CurrentToken.Kind = isStatement ? SyntaxKind.DisposeTypeOrBitwiseNotExpression : SyntaxKind.BitwiseNotExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            case SyntaxKind.BodyExpression:
                // A nested initializer brace. The node is made from the token first; then the
                // token is set back to OpenBraceToken, because ParseBlockOrStatement only opens a
                // block on that kind.
                node = new SyntaxNode(parser.CurrentToken);
                parser.CurrentToken.Kind = SyntaxKind.OpenBraceToken;
                ParseBlockOrStatement(parser, options, node);
                // Marking the node terminated ends its statement, so a comma after it starts a new
                // list, which the new case later rearranges.
                ParseOptionalSemicolon(parser, node);
                break;
            // Assignments bind loosest (1) and are right-associative. Their right side is parsed
            // at once, so 'a = b = c' groups as 'a = (b = c)'.
            case SyntaxKind.SimpleAssignmentExpression:
            case SyntaxKind.AddAssignmentExpression:
            case SyntaxKind.SubtractAssignmentExpression:
            case SyntaxKind.MultiplyAssignmentExpression:
            case SyntaxKind.DivideAssignmentExpression:
            case SyntaxKind.ModuloAssignmentExpression:
            case SyntaxKind.AndAssignmentExpression:
            case SyntaxKind.ExclusiveOrAssignmentExpression:
            case SyntaxKind.OrAssignmentExpression:
            case SyntaxKind.LeftShiftAssignmentExpression:
            case SyntaxKind.RightShiftAssignmentExpression:
                node = ParseRightAssociativeBinary(parser, options, left, 1);
                break;
            // Lambda arrows, '??', 'in', the range operator and named-argument colons share
            // precedence 2 and are right-associative.
            case SyntaxKind.SimpleLambdaExpression:
            case SyntaxKind.CoalesceExpression:
                node = ParseRightAssociativeBinary(parser, options, left, 2);
                break;
            case SyntaxKind.ConditionalExpression:
            {
                // Ternary: the '?' node gets precedence 2, and the true branch is parsed up to the
                // colon, which must follow.
                SyntaxNode conditional = new SyntaxNode(parser.CurrentToken) { Precedence = 2 };
                parser.MoveNext();
                SyntaxNode whenTrue = ParseExpressionSequence(parser, ParseOptions.StopAt(new[] { SyntaxKind.ColonToken }), false, null);
                parser.ExpectToken(SyntaxKind.ColonToken, () => ParseErrorFactory.Create("Missing colon operator ':' for ternary expression at position {1} near \"{2}\".", parser.CurrentToken));
                // ParseRightAssociativeBinary builds a node from the current token, with the true
                // branch as its Left and the rest, parsed at precedence 2, as its Right.
                SyntaxNode whenFalse = ParseRightAssociativeBinary(parser, options, whenTrue, 2);
                // Equal precedence makes the '?' node the root, with the condition as its Left and
                // the branch pair as its Right.
                node = CombineBinaryNodes(conditional, left, whenFalse);
                // left is the condition. Marking it handled keeps ParseExpressionSequence from
                // reporting it as a stray expression.
                left.IsHandled = true;
                break;
            }
            case SyntaxKind.ConditionalExpressionOrNullableTypeExpression:
            {
                // The ambiguous '?' is tried on a clone, which treats it as a ternary and parses a
                // true branch up to a colon.
                SyntaxParser lookahead = parser.Clone();
                lookahead.CurrentToken.Kind = SyntaxKind.ConditionalExpression;
                lookahead.MoveNext();
                ParseExpressionSequence(lookahead, ParseOptions.StopAt(new[] { SyntaxKind.ColonToken }), false, null);
                // If the trial does not stop on a colon, the '?' is a nullable suffix. In both
                // branches the real token's kind is set explicitly, and parsing restarts from the
                // '?' with the real parser.
                if (!lookahead.IsCurrentToken(SyntaxKind.ColonToken))
                {
                    parser.CurrentToken.Kind = SyntaxKind.NullableTypeExpression;
                    node = ParseExpressionNode(parser, options, left, false);
                    break;
                }
                parser.CurrentToken.Kind = SyntaxKind.ConditionalExpression;
                node = ParseExpressionNode(parser, options, left, false);
                break;
            }
            // Left-associative binary operators and their precedence: || 3, && 4, | 5, ^ 6, & 7,
            // equality 8, relational 9, shifts 10, additive 11, multiplicative 12. Higher binds
            // tighter.
            case SyntaxKind.LogicalOrExpression:
                node = ParseBinaryExpression(parser, options, left, 3);
                break;
            case SyntaxKind.LogicalAndExpression:
                node = ParseBinaryExpression(parser, options, left, 4);
                break;
            case SyntaxKind.BitwiseOrExpression:
                node = ParseBinaryExpression(parser, options, left, 5);
                break;
            case SyntaxKind.ExclusiveOrExpression:
                node = ParseBinaryExpression(parser, options, left, 6);
                break;
            case SyntaxKind.BitwiseAndExpression:
                node = ParseBinaryExpression(parser, options, left, 7);
                break;
            case SyntaxKind.EqualsExpression:
            case SyntaxKind.NotEqualsExpression:
                node = ParseBinaryExpression(parser, options, left, 8);
                break;
            case SyntaxKind.LessThanExpression:
            case SyntaxKind.LessThanOrEqualExpression:
            case SyntaxKind.GreaterThanExpression:
            case SyntaxKind.GreaterThanOrEqualExpression:
                node = ParseBinaryExpression(parser, options, left, 9);
                break;
            case SyntaxKind.LeftShiftExpression:
            case SyntaxKind.RightShiftExpression:
                node = ParseBinaryExpression(parser, options, left, 10);
                break;
            case SyntaxKind.AddExpression:
            case SyntaxKind.SubtractExpression:
                node = ParseBinaryExpression(parser, options, left, 11);
                break;
            case SyntaxKind.MultiplyExpression:
            case SyntaxKind.DivideExpression:
            case SyntaxKind.ModuloExpression:
                node = ParseBinaryExpression(parser, options, left, 12);
                break;
            case SyntaxKind.UnaryPlusExpression:
            case SyntaxKind.UnaryMinusExpression:
            case SyntaxKind.BitwiseNotExpression:
            case SyntaxKind.LogicalNotExpression:
            case SyntaxKind.PreIncrementExpression:
            case SyntaxKind.PreDecrementExpression:
                node = ParsePrefixExpression(parser, options, left);
                break;
            // A cast kinded earlier: left is the paren node holding the type, and the operand is
            // the single node that follows.
            case SyntaxKind.CastExpression:
                node = ParseCastOperand(parser, options, null, left);
                break;
            case SyntaxKind.PostIncrementExpression:
            case SyntaxKind.PostDecrementExpression:
            case SyntaxKind.NullableTypeExpression:
                node = ParsePostfixOperator(parser, options, left);
                break;
            // Member access: the dot is appended as a postfix operator, and the member name token
            // becomes that operator node's Body.
            case SyntaxKind.SimpleMemberAccessExpression:
                node = ParsePostfixOperator(parser, options, left);
                node.Right.Nodes.Last().Body = ParseTokenNode(parser);
                break;
            case SyntaxKind.ConditionalMemberAccessExpression:
            {
                // '?.Name(' becomes a conditional method call; PeekToken(1) is the token after the
                // name.
                if (parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken)
                {
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalMethodAccessExpression;
                    node = ParsePostfixOperator(parser, options, left);
                    SyntaxNode method = node.Right.Nodes.Last();
                    method.Body = ParseTokenNode(parser);
                    ParseCallArguments(parser, options, method);
                    break;
                }
                // '?.Name<...>' becomes a conditional generic call when IsGenericTypeAhead agrees,
                // with type arguments followed by call arguments. Anything else is conditional
                // member access.
                if (parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.LessThanToken && IsGenericTypeAhead(parser, 2))
                {
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalMethodGenericAccessExpression;
                    node = ParsePostfixOperator(parser, options, left);
                    SyntaxNode genericMethod = node.Right.Nodes.Last();
                    genericMethod.Body = ParseTokenNode(parser);
                    ParseGenericArguments(parser, options, genericMethod);
                    genericMethod.Nodes = genericMethod.Arguments.Nodes;
                    ParseCallArguments(parser, options, genericMethod);
                    break;
                }
                node = ParsePostfixOperator(parser, options, left);
                node.Right.Nodes.Last().Body = ParseTokenNode(parser);
                break;
            }
            // Both index forms append the bracket operator as a postfix and fill its Arguments
            // from inside the brackets.
            case SyntaxKind.ConditionalIndexAccessExpression:
            case SyntaxKind.IndexAccessExpression:
                node = ParsePostfixOperator(parser, options, left);
                ParseBracketArguments(parser, options, node.Right.Nodes.Last());
                break;
            // Generic type arguments are appended as a postfix of the type name.
            case SyntaxKind.GenericTypeExpression:
                node = ParsePostfixOperator(parser, options, left);
                ParseGenericArguments(parser, options, node.Right.Nodes.Last());
                break;
            // For '.Name(args)', the dot is the postfix operator, the name its Body and the
            // parenthesized list its Arguments.
            case SyntaxKind.MethodAccessExpression:
            {
                node = ParsePostfixOperator(parser, options, left);
                SyntaxNode method = node.Right.Nodes.Last();
                method.Body = ParseTokenNode(parser);
                ParseCallArguments(parser, options, method);
                break;
            }
            // Like a method call, but with '<...>' type arguments first. Nodes keeps the type
            // arguments after ParseCallArguments replaces Arguments with the call arguments.
            case SyntaxKind.MethodGenericAccessExpression:
            {
                node = ParsePostfixOperator(parser, options, left);
                SyntaxNode genericMethod = node.Right.Nodes.Last();
                genericMethod.Body = ParseTokenNode(parser);
                ParseGenericArguments(parser, options, genericMethod);
                genericMethod.Nodes = genericMethod.Arguments.Nodes;
                ParseCallArguments(parser, options, genericMethod);
                break;
            }
            // Call by name: left itself is returned. The call data goes onto left, or onto its
            // identifier body when left holds only prefix operators, so in '-Foo(1)' the call
            // attaches to Foo.
            case SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
            {
                node = left;
                SyntaxNode target = node;
                if (node.Kind == SyntaxKind.UnaryContainer && left.Body.Kind == SyntaxKind.Literal && left.Right == null)
                {
                    target = node.Body;
                }
                target.Kind = parser.CurrentToken.Kind;
                // The '(' was rekinded to reach this case. It is set back so
                // ParseOptionalArguments recognizes it and reads the arguments.
                parser.CurrentToken.Kind = SyntaxKind.OpenParenToken;
                left.IsHandled = true;
                ParseOptionalArguments(parser, options, target);
                break;
            }
            // '#', '::' and '->' are rejected.
            case SyntaxKind.HashToken:
            case SyntaxKind.ColonColonToken:
            case SyntaxKind.MinusGreaterThanToken:
                node = ThrowUnsupportedOperator(parser);
                break;
            // Statement-level braces: the brace is consumed into a node.
            case SyntaxKind.AnonymousBodyContainer:
                node = ParseTokenNode(parser);
                // The parser then steps back onto the brace and rekinds it OpenBraceToken, so
                // ParseBlockOrStatement reads the block into the node's Body.
                parser.StepBack();
                parser.CurrentToken.Kind = SyntaxKind.OpenBraceToken;
                ParseBlockOrStatement(parser, options, node);
                break;
            case SyntaxKind.AnonymousBodyOrParameterExpression:
                node = ParseTokenNode(parser);
                parser.StepBack();
                parser.CurrentToken.Kind = SyntaxKind.OpenBraceToken;
                ParseBlockOrStatement(parser, options, node);
                break;
            case SyntaxKind.DateTimeExpression:
            case SyntaxKind.TimeExpression:
                node = ParseTokenNode(parser);
                break;
            case SyntaxKind.BreakAllKeyword:
                node = ParseJumpStatement(parser);
                break;
            case SyntaxKind.BreakOuterKeyword:
                node = ParseJumpStatement(parser);
                break;
            // The alternative xor-assignment and exponent assignment join the right-associative
            // assignments at 1.
            case SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
            case SyntaxKind.ExponentAssignmentExpression:
                node = ParseRightAssociativeBinary(parser, options, left, 1);
                break;
            case SyntaxKind.RangeArrayExpression:
                node = ParseRightAssociativeBinary(parser, options, left, 2);
                break;
            case SyntaxKind.ExclusiveOrAlternativeExpression:
                node = ParseBinaryExpression(parser, options, left, 6);
                break;
            // Exponentiation binds tightest (13) and is right-associative, so a chain of exponents
            // groups from the right.
            case SyntaxKind.ExponentExpression:
                node = ParseRightAssociativeBinary(parser, options, left, 13);
                break;
            case SyntaxKind.DisposeTypeOrBitwiseNotExpression:
                node = ParsePrefixExpression(parser, options, left);
                break;
            // Three tokens, '{', the number and '}', are merged into one ParameterExpression
            // token.
            case SyntaxKind.ParameterExpression:
            {
                StringBuilder parserText = parser.CurrentToken.ParserText;
                int startPosition = parser.CurrentToken.StartPosition;
                string value = parser.CurrentToken.Value;
                parser.Advance();
                value += parser.CurrentToken.Value;
                parser.Advance();
                value += parser.CurrentToken.Value;
                int endPosition = parser.CurrentToken.EndPosition;
                parser.Advance();
                // The token's value joins the three values, and its span runs from the first
                // token's start to the last token's end.
                node = new SyntaxNode(new TokenInfo(SyntaxKind.ParameterExpression, value, parserText, startPosition, endPosition));
                break;
            }
            // Any other token kind is a parse error.
            default:
                throw ParseErrorFactory.Create("Unsupported token \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken);
        }
        return node;
    }

    /// <summary>
    /// Binary operators do not parse their right operand. The operator token is consumed, and a
    /// PendingExpression is returned. Its Resolve closure later receives the right side from
    /// ParseExpressionSequence and builds the tree with the captured left.
    /// </summary>
    internal static SyntaxNode ParseBinaryExpression(SyntaxParser parser, ParseOptions options, SyntaxNode left, int precedence)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.CurrentToken) { Precedence = precedence };
        parser.MoveNext();
        return new SyntaxNode(SyntaxKind.PendingExpression)
        {
            Resolve = right => AttachBinaryOperator(operatorNode, left, right)
        };
    }

    /// <summary>
    /// Links one left-associative operator into a BinaryContainer. Pending operators are resolved
    /// last to first, so each call adds an operator to the left of all those already present. Root
    /// is the top operator, and LastOperator is the most recently added, which is the leftmost.
    /// Operators point to each other through Left, Right and OperatorParent.
    /// </summary>
    internal static SyntaxNode AttachBinaryOperator(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
        {
            throw ParseErrorFactory.Create("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }
        if (right == null)
        {
            throw ParseErrorFactory.Create("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        // Marking left handled keeps ParseExpressionSequence from treating it as a stray
        // expression.
        operatorNode.Left = left;
        left.IsHandled = true;

        SyntaxNode container;
        // On the first resolve, right is a plain operand, so a new container starts with this
        // operator as root.
        if (right.Kind != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer) { Root = operatorNode, LastOperator = operatorNode };
            operatorNode.Parent = container;
            operatorNode.Right = right;
            right.OperatorParent = operatorNode;
            return container;
        }

        // right is already a container, so the new operator joins it and the container stays the
        // result.
        container = right;
        operatorNode.Parent = container;
        SyntaxNode current = container.LastOperator;
        container.LastOperator = operatorNode;

        // If the new operator binds at least as tightly as the leftmost one, it takes that
        // operator's left operand as its own right and replaces it. Equal precedence lands here,
        // so 'a - b - c' groups as '(a - b) - c'.
        if (operatorNode.Precedence >= current.Precedence)
        {
            operatorNode.OperatorParent = current;
            operatorNode.Right = current.Left;
            current.Left = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
            return container;
        }

        // Otherwise climb toward the root past operators that bind tighter than the new one.
        while (current != null && operatorNode.Precedence < current.Precedence)
        {
            current = current.OperatorParent;
        }

        // No looser operator was found, so the whole tree becomes the new operator's right side.
        // For 'a == b * c + d', '==' ends up as root over '(b * c) + d'.
        if (current == null)
        {
            operatorNode.Right = container.Root;
            container.Root = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
            return container;
        }

        // The climb stopped at a looser operator, so the new one is inserted below it. For 'a + b
        // * c || d', '+' climbs past '*' and stops at '||', taking '*' as its right side: '(a + (b
        // * c)) || d'.
        operatorNode.OperatorParent = current;
        operatorNode.Right = current.Left;
        current.Left = operatorNode;
        operatorNode.Right.OperatorParent = operatorNode;
        return container;
    }

    /// <summary>
    /// Right-associative counterpart: the right side is parsed at once and combined immediately, so
    /// nothing is left pending.
    /// </summary>
    internal static SyntaxNode ParseRightAssociativeBinary(SyntaxParser parser, ParseOptions options, SyntaxNode left, int precedence)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.CurrentToken);
        operatorNode.Precedence = precedence;
        parser.MoveNext();
        // The right side runs to the end of the sequence and takes in every following operator.
        // CombineBinaryNodes then reorders by precedence.
        SyntaxNode right = ParseExpressionSequence(parser, options, false, null);
        return CombineBinaryNodes(operatorNode, left, right);
    }

    /// <summary>
    /// Like AttachBinaryOperator but with strict comparisons, so operators of equal precedence nest
    /// to the right.
    /// </summary>
    internal static SyntaxNode CombineBinaryNodes(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
        {
            throw ParseErrorFactory.Create("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }
        if (right == null)
        {
            throw ParseErrorFactory.Create("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        operatorNode.Left = left;
        left.IsHandled = true;

        SyntaxNode container;
        if (right.Kind != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer) { Root = operatorNode, LastOperator = operatorNode };
            operatorNode.Parent = container;
            operatorNode.Right = right;
            return container;
        }

        container = right;
        operatorNode.Parent = container;
        SyntaxNode current = container.LastOperator;
        container.LastOperator = operatorNode;

        // A tighter operator takes the leftmost operand of the right side. An exponent with left a
        // facing 'b + c' has 13 > 11, so it takes b, giving (a exponent b) + c.
        if (operatorNode.Precedence > current.Precedence)
        {
            operatorNode.OperatorParent = current;
            operatorNode.Right = current.Left;
            current.Left = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
            return container;
        }

        // Climbs past every operator that binds at least as tightly as the new one. Reaching null
        // means the new operator becomes the root.
        while (current != null && operatorNode.Precedence <= current.Precedence)
        {
            current = current.OperatorParent;
        }

        // For 'a = b = c', the inner assignment is already a container with no looser parent, so
        // the outer one becomes root: a = (b = c).
        if (current == null)
        {
            operatorNode.Right = container.Root;
            container.Root = operatorNode;
            return container;
        }

        operatorNode.OperatorParent = current;
        operatorNode.Right = current.Left;
        current.Left = operatorNode;
        operatorNode.Right.OperatorParent = operatorNode;
        return container;
    }

    /// <summary>
    /// Parses 'switch (value) { ... }'. The value goes into Arguments. Each group of case labels
    /// with its statements goes into Nodes as an ExpressionContainer whose Body holds the
    /// statements. The default section's statements go into Right.
    /// </summary>
    internal static SyntaxNode ParseSwitchStatement(SyntaxParser parser, ParseOptions options)
    {
        ParseOptions caseOptions = ParseOptions.StopAt(new[] { SyntaxKind.ColonToken });
        // Section bodies end at the next 'case' or at 'default' followed by ':'. A 'default' not
        // followed by a colon, such as default(T), stays part of the statements.
        ParseOptions bodyOptions = ParseOptions.StopWhen(p =>
            p.IsCurrentToken(SyntaxKind.CaseKeyword)
            || (p.IsCurrentToken(SyntaxKind.DefaultKeyword) && p.IsNextToken(SyntaxKind.ColonToken)));

        SyntaxNode node = ParseParenthesizedKeyword(parser, options);
        node.Nodes = new List<SyntaxNode>();
        parser.ConsumeToken(SyntaxKind.OpenBraceToken, false);
        bool hasDefault = false;

        while (true)
        {
            var labels = new List<SyntaxNode>();
            bool isDefault = false;
            // Collects consecutive labels, so 'case 1: case 2:' share one body. Each case
            // expression is parsed up to its colon.
            while (true)
            {
                if (parser.IsCurrentToken(SyntaxKind.CaseKeyword))
                {
                    SyntaxNode caseLabel = ParseKeywordExpression(parser, caseOptions);
                    parser.RequireToken(SyntaxKind.ColonToken, () => ParseErrorFactory.Create("Missing colon operator ':' for switch case expression at position {1} near \"{2}\".", parser.CurrentToken));
                    labels.Add(caseLabel);
                }
                else
                {
                    if (!parser.IsCurrentToken(SyntaxKind.DefaultKeyword))
                    {
                        break;
                    }
                    // A second default label anywhere in the switch is an error.
                    if (hasDefault)
                    {
                        throw ParseErrorFactory.Create("Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".", parser.CurrentToken);
                    }
                    isDefault = true;
                    hasDefault = true;
                    SyntaxNode defaultLabel = ParseTokenNode(parser);
                    parser.ConsumeToken(SyntaxKind.ColonToken, false);
                    labels.Add(defaultLabel);
                }
            }

            // Finding no label means the sections are over, and the closing brace is consumed
            // next.
            if (labels.Count <= 0)
            {
                break;
            }

            SyntaxNode body = new SyntaxNode(SyntaxKind.ExpressionContainer, ParseExpressionList(parser, bodyOptions));
            // When a label group includes default, its body is stored in Right and no section is
            // added for that group.
            if (isDefault)
            {
                node.Right = body;
                continue;
            }
            SyntaxNode section = new SyntaxNode(SyntaxKind.ExpressionContainer, labels) { Body = body };
            node.Nodes.Add(section);
        }

        parser.ConsumeToken(SyntaxKind.CloseBraceToken, false);
        ParseOptionalSemicolon(parser, node);
        return node;
    }

    /// <summary>
    /// Keyword with no parenthesized part: it is consumed, and a block or single statement is
    /// parsed into Body.
    /// </summary>
    internal static SyntaxNode ParseBareKeyword(SyntaxParser parser, ParseOptions options)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        ParseBlockOrStatement(parser, options, node);
        return node;
    }

    /// <summary>
    /// Fills node.Body with a BodyContainer. A braced block yields every statement up to the
    /// closing brace; otherwise one statement is parsed in statement mode.
    /// </summary>
    internal static void ParseBlockOrStatement(SyntaxParser parser, ParseOptions options, SyntaxNode node)
    {
        if (parser.IsCurrentToken(SyntaxKind.OpenBraceToken))
        {
            parser.ConsumeToken(SyntaxKind.OpenBraceToken, false);
            // Options reach a block's statements only for a new expression's object initializer.
            // Other blocks parse with no options, so stop conditions from outer callers do not
            // apply inside them.
            node.Body = new SyntaxNode(SyntaxKind.BodyContainer, ParseExpressionList(parser, options != null && options.IsObjectInitializer && node.Kind == SyntaxKind.NewKeyword ? options : null));
            parser.ConsumeToken(SyntaxKind.CloseBraceToken, true);
            return;
        }
        node.Body = new SyntaxNode(SyntaxKind.BodyContainer, new List<SyntaxNode> { ParseExpressionSequence(parser, options, true, null) });
    }

    /// <summary>
    /// A keyword followed by an expression, such as a returned, thrown or awaited value or a case
    /// label. The expression goes into Body.
    /// </summary>
    internal static SyntaxNode ParseKeywordExpression(SyntaxParser parser, ParseOptions options)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        node.Body = ParseExpressionSequence(parser, options, false, null);
        return node;
    }

    /// <summary>
    /// typeof requires parentheses. The single expression inside, parsed up to ')', goes into
    /// Arguments.
    /// </summary>
    internal static SyntaxNode ParseTypeOfExpression(SyntaxParser parser, ParseOptions options)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        if (!parser.IsCurrentToken(SyntaxKind.OpenParenToken))
        {
            throw new Exception("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}");
        }
        parser.ConsumeToken(SyntaxKind.OpenParenToken, false);
        ParseOptions typeOptions = ParseOptions.StopAt(new[] { SyntaxKind.CloseParenToken });
        node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode> { ParseExpressionSequence(parser, typeOptions, false, null) });
        parser.ConsumeToken(SyntaxKind.CloseParenToken, false);
        return node;
    }

    /// <summary>
    /// Keyword with optional parenthesized arguments, such as nameof(x) or the condition of if and
    /// while.
    /// </summary>
    internal static SyntaxNode ParseParenthesizedKeyword(SyntaxParser parser, ParseOptions options)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        ParseOptionalArguments(parser, options, node);
        return node;
    }

    /// <summary>
    /// Reads '(...)' into node.Arguments, so Arguments is always set afterwards.
    /// </summary>
    internal static void ParseOptionalArguments(SyntaxParser parser, ParseOptions options, SyntaxNode node)
    {
        // With no '(' current, an empty GroupContainer is stored and nothing is consumed.
        if (!parser.IsCurrentToken(SyntaxKind.OpenParenToken))
        {
            node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
            return;
        }
        parser.ConsumeToken(SyntaxKind.OpenParenToken, false);
        // Items are parsed in statement mode, so commas collect into a CommaContainer inside the
        // group.
        node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, ParseExpressionList(parser, null));
        parser.ConsumeToken(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// Reads '&lt;...&gt;' into a GroupParameterContainer. The list is parsed in statement mode
    /// with IsGenericArgumentList set.
    /// </summary>
    internal static void ParseGenericArguments(SyntaxParser parser, ParseOptions options, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.LessThanToken, false);
        ParseOptions genericOptions = ParseOptions.StopAt(new[] { SyntaxKind.GreaterThanToken });
        genericOptions.IsGenericArgumentList = true;
        List<SyntaxNode> arguments = ParseExpressionList(parser, genericOptions);
        // A comma list arrives as one CommaContainer, so more than one top-level item means an
        // unsupported shape.
        if (arguments.Count > 1)
        {
            throw ParseErrorFactory.Create("Unsupported parameter list at position {1} near \"{2}\".", node.Token);
        }
        // For 'Dictionary<string, int>', the CommaContainer's items, string and int, become the
        // arguments. A single argument is wrapped in a one-item list.
        node.Arguments = arguments.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>())
            : arguments[0].Nodes != null
                ? new SyntaxNode(SyntaxKind.GroupParameterContainer, arguments[0].Nodes)
                : new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { arguments[0] });
        parser.ConsumeToken(SyntaxKind.GreaterThanToken, true);
    }

    /// <summary>
    /// Bracket counterpart for indexers and array sizes, building a GroupArrayContainer in the same
    /// way.
    /// </summary>
    internal static void ParseBracketArguments(SyntaxParser parser, ParseOptions options, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.OpenBracketToken, false);
        List<SyntaxNode> arguments = ParseExpressionList(parser, null);
        if (arguments.Count > 1)
        {
            throw ParseErrorFactory.Create("Unsupported parameter list at position {1} near \"{2}\".", node.Token);
        }
        node.Arguments = arguments.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode>())
            : arguments[0].Nodes != null
                ? new SyntaxNode(SyntaxKind.GroupArrayContainer, arguments[0].Nodes)
                : new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode> { arguments[0] });
        parser.ConsumeToken(SyntaxKind.CloseBracketToken, true);
    }

    /// <summary>
    /// Call arguments in parentheses, flattened into a GroupParameterContainer like the other
    /// argument readers.
    /// </summary>
    internal static void ParseCallArguments(SyntaxParser parser, ParseOptions options, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.OpenParenToken, false);
        // This is the only place named arguments are allowed, which the ColonToken case checks.
        List<SyntaxNode> arguments = ParseExpressionList(parser, new ParseOptions { AllowNamedArguments = true });
        if (arguments.Count > 1)
        {
            throw ParseErrorFactory.Create("Unsupported parameter list at position {1} near \"{2}\".", node.Token);
        }
        node.Arguments = arguments.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>())
            : arguments[0].Nodes != null
                ? new SyntaxNode(SyntaxKind.GroupParameterContainer, arguments[0].Nodes)
                : new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { arguments[0] });
        parser.ConsumeToken(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// A keyword, an optional parenthesized part, then a block or statement, as for if, for, while
    /// and using.
    /// </summary>
    internal static SyntaxNode ParseKeywordWithBlock(SyntaxParser parser, ParseOptions options)
    {
        SyntaxNode node = ParseParenthesizedKeyword(parser, options);
        ParseBlockOrStatement(parser, options, node);
        return node;
    }

    /// <summary>
    /// Reads a type name, possibly dotted, such as a return type. It takes one token, an optional
    /// '?' after it or after any dotted segment, and an optional generic argument list at the end.
    /// Modifier keywords come back as single-token nodes, which lets the method-declaration case
    /// skip them.
    /// </summary>
    internal static SyntaxNode ParseMemberChain(SyntaxParser parser, ParseOptions options)
    {
        SyntaxNode node = ParseTokenNode(parser);
        if (parser.CurrentToken.Kind == SyntaxKind.QuestionToken)
        {
            parser.MoveNext();
            node.IsNullable = true;
        }
        while (parser.IsCurrentToken(SyntaxKind.DotToken))
        {
            parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
            node = ParseExpressionNode(parser, options, node, false);
            if (parser.CurrentToken.Kind == SyntaxKind.QuestionToken)
            {
                parser.MoveNext();
                node.IsNullable = true;
            }
        }
        if (parser.IsCurrentToken(SyntaxKind.LessThanToken))
        {
            parser.CurrentToken.Kind = SyntaxKind.GenericTypeExpression;
            node = ParseExpressionNode(parser, options, node, false);
        }
        return node;
    }

    /// <summary>
    /// break, continue and their all/outer forms: the keyword alone, always ending a statement.
    /// </summary>
    internal static SyntaxNode ParseJumpStatement(SyntaxParser parser)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.Advance();
        return ParseOptionalSemicolon(parser, node);
    }

    /// <summary>
    /// Consumes a semicolon through ConsumeToken and marks the node terminated either way. This
    /// stops ParseExpressionSequence from extending the statement.
    /// </summary>
    internal static SyntaxNode ParseOptionalSemicolon(SyntaxParser parser, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.SemicolonToken, false);
        node.IsTerminated = true;
        return node;
    }

    /// <summary>
    /// Marks a node both consumed and complete, so the sequence loop neither reports it nor extends
    /// it.
    /// </summary>
    internal static SyntaxNode MarkAsStatement(SyntaxParser parser, SyntaxNode node)
    {
        node.IsHandled = true;
        node.IsTerminated = true;
        return node;
    }

    /// <summary>
    /// With nothing before it, the ';' itself becomes an empty statement node; otherwise it closes
    /// left. The semicolon is consumed in both cases.
    /// </summary>
    internal static SyntaxNode ParseEmptyStatement(SyntaxParser parser, SyntaxNode left)
    {
        if (left == null)
        {
            left = new SyntaxNode(parser.CurrentToken);
        }
        else
        {
            left.IsHandled = true;
        }
        parser.MoveNext();
        left.IsTerminated = true;
        return left;
    }

    /// <summary>
    /// Returns null, the signal that ends the current sequence or list. The current token is not
    /// consumed.
    /// </summary>
    internal static SyntaxNode ParseNothing(SyntaxParser parser)
    {
        return null;
    }

    /// <summary>
    /// Parses statements until one yields null, such as at a closing ')', ']' or '}' or at end of
    /// input. The null itself is not added.
    /// </summary>
    internal static List<SyntaxNode> ParseExpressionList(SyntaxParser parser, ParseOptions options)
    {
        var nodes = new List<SyntaxNode>();
        SyntaxNode node;
        do
        {
            node = ParseExpressionSequence(parser, options, true, null);
            if (node != null)
            {
                nodes.Add(node);
            }
        }
        while (node != null);
        return nodes;
    }

    /// <summary>
    /// Builds one complete expression or statement by calling ParseExpressionNode repeatedly,
    /// passing the last result as left each time. Pending binary operators are stacked and resolved
    /// in reverse once the operand after the last one is known. The loop ends at a null result, a
    /// terminated node or end of input.
    /// </summary>
    internal static SyntaxNode ParseExpressionSequence(SyntaxParser parser, ParseOptions options, bool isStatement, SyntaxNode left = null)
    {
        // allowStatement follows isStatement, but it turns false while binary operators are
        // pending, so operands between them are parsed in expression mode.
        bool allowStatement = isStatement;
        var pending = new List<SyntaxNode>();

        while (true)
        {
            bool isPending = false;
            SyntaxNode previous = left;
            // previous tells a new node apart from one that consumed it. A new node that left
            // previous unhandled means two expressions were written side by side.
            left = ParseExpressionNode(parser, options, left, allowStatement);

            // A pending operator has taken previous as its left, so the next pass starts a new
            // operand with no left.
            if (left != null && left.Kind == SyntaxKind.PendingExpression)
            {
                allowStatement = false;
                pending.Add(left);
                left = null;
                isPending = true;
            }
            else if (left == null && previous != null)
            {
                // A null result after a node means that node is the last operand.
                left = previous;
                // In statement mode with operators pending, they are resolved now and parsing
                // continues, so a following comma builds a list from the whole expression. In 'f(a
                // + b, c)', the ',' yields null after b, '+' resolves to a + b, and the next pass
                // turns the comma into a CommaContainer starting with a + b. In expression mode
                // the loop ends here.
                if (pending.Count <= 0 || isStatement == allowStatement)
                {
                    break;
                }
                // Resolved last to first: each Resolve attaches its captured left and uses the
                // tree built so far as its right side.
                pending.Reverse();
                foreach (SyntaxNode pendingNode in pending)
                {
                    left = pendingNode.Resolve(left);
                }
                pending.Clear();
                allowStatement = true;
            }
            else if (previous != null && !previous.IsHandled)
            {
                // A new node appeared while previous was never consumed, such as two identifiers
                // in a row, and that is an error.
                throw ParseErrorFactory.Create("Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".", previous.Token);
            }

            // The loop continues while an operator awaits its right operand, or while the current
            // node is unterminated and tokens remain.
            if (!(isPending || (left != null && !left.IsTerminated && parser.HasMoreTokens)))
            {
                break;
            }
        }

        // A statement that runs to the end of input counts as terminated.
        if (!parser.HasMoreTokens && isStatement && left != null && !left.IsTerminated)
        {
            left.IsTerminated = true;
        }

        // Resolves whatever is still pending, which is the normal path in expression mode. If no
        // final operand was parsed, Resolve receives null and raises the missing-right-expression
        // error.
        if (pending.Count > 0)
        {
            pending.Reverse();
            foreach (SyntaxNode pendingNode in pending)
            {
                left = pendingNode.Resolve(left);
            }
        }
        return left;
    }

    /// <summary>
    /// Wraps the current token in a node and consumes it.
    /// </summary>
    internal static SyntaxNode ParseTokenNode(SyntaxParser parser)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        return node;
    }

    /// <summary>
    /// Identifier node. A preceding expression becomes its Left and is marked handled.
    /// </summary>
    internal static SyntaxNode ParseIdentifierNode(SyntaxParser parser, SyntaxNode left)
    {
        SyntaxNode node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        if (left != null)
        {
            node.Left = left;
            left.IsHandled = true;
        }
        return node;
    }

    /// <summary>
    /// Consumes the operator token and attaches it after left.
    /// </summary>
    internal static SyntaxNode ParsePostfixOperator(SyntaxParser parser, ParseOptions options, SyntaxNode left)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        return AttachPostfixOperator(left, operatorNode);
    }

    /// <summary>
    /// Appends a postfix operator to the operand's UnaryContainer, creating one when the operand is
    /// not yet a container. So 'a.b[0]' yields one container with Body a and the postfix list
    /// ['.b', '[0]'] in source order. Throws when no operand precedes.
    /// </summary>
    internal static SyntaxNode AttachPostfixOperator(SyntaxNode operand, SyntaxNode operatorNode)
    {
        if (operand == null)
        {
            throw ParseErrorFactory.Create("Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        SyntaxNode container;
        if (operand.Kind == SyntaxKind.UnaryContainer)
        {
            container = operand;
            if (container.Right == null)
            {
                container.Right = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());
            }
            container.Right.Nodes.Add(operatorNode);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer)
            {
                Body = operand,
                Right = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { operatorNode })
            };
        }
        operatorNode.Parent = container;
        operand.IsHandled = true;
        return container;
    }

    /// <summary>
    /// A prefix operator applies to exactly one following node parsed without left. So '-a.b' gives
    /// one container with '-' before a and '.b' after it, both on the same body.
    /// </summary>
    internal static SyntaxNode ParsePrefixExpression(SyntaxParser parser, ParseOptions options, SyntaxNode left)
    {
        SyntaxNode operatorNode = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        SyntaxNode operand = ParseExpressionNode(parser, options, null, false);
        return AttachPrefixOperator(left, operatorNode, operand);
    }

    /// <summary>
    /// Parses the operand of a cast and attaches castNode, the paren node holding the type, as a
    /// prefix operator.
    /// </summary>
    internal static SyntaxNode ParseCastOperand(SyntaxParser parser, ParseOptions options, SyntaxNode left, SyntaxNode castNode)
    {
        SyntaxNode operand = ParseExpressionNode(parser, options, null, false);
        return AttachPrefixOperator(left, castNode, operand);
    }

    /// <summary>
    /// Prefix operators must not have a preceding expression.
    /// </summary>
    internal static SyntaxNode AttachPrefixOperator(SyntaxNode left, SyntaxNode operatorNode, SyntaxNode operand)
    {
        if (left != null)
        {
            throw ParseErrorFactory.Create("Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".", left.Token);
        }
        if (operand == null)
        {
            throw ParseErrorFactory.Create("Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        }

        SyntaxNode container;
        // A container operand receives the operator at the end of its prefix list. The inner
        // operator's container is built first, so for '!-a' the list is ['-', '!'].
        if (operand.Kind == SyntaxKind.UnaryContainer)
        {
            container = operand;
            if (container.Left == null)
            {
                container.Left = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());
            }
            container.Left.Nodes.Add(operatorNode);
            return container;
        }

        container = new SyntaxNode(SyntaxKind.UnaryContainer)
        {
            Body = operand,
            Left = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { operatorNode })
        };
        operatorNode.Parent = container;
        operatorNode.IsHandled = true;
        return container;
    }

    /// <summary>
    /// Always throws. The return type lets the switch assign its result, and this variant also
    /// passes the token's value to the error factory.
    /// </summary>
    internal static SyntaxNode ThrowUnsupportedKeyword(SyntaxParser parser)
    {
        throw ParseErrorFactory.CreateWithValue("Unsupported keyword \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken, parser.CurrentToken.Value);
    }

    /// <summary>
    /// Always throws, for the operators the language rejects.
    /// </summary>
    internal static SyntaxNode ThrowUnsupportedOperator(SyntaxParser parser)
    {
        throw ParseErrorFactory.Create("Unsupported operator \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken);
    }
}
