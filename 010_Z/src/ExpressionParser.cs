/*
 * Turns the token stream held by a SyntaxParser into a tree of SyntaxNode objects for a C#-like
 * language of expressions and statements. ParseOperand drives the work: it calls
 * ParseExpressionNode again and again, passing in the node built so far as the left operand, until
 * the operand ends at a closer, at a terminated statement or at the end of input.
 * ParseExpressionNode dispatches on the current token's Kind, and it often rewrites that Kind in
 * place and calls itself again, so a raw '+' is first classified as AddExpression and then parsed
 * as a binary operator. Binary operators are spliced by precedence into a BinaryContainer, either
 * deferred as PendingExpression nodes that ParseOperand resolves later or joined at once by
 * CombineBinary, while prefix and postfix operators pile onto a UnaryContainer. The IsHandled flag
 * records that an enclosing construct has taken a node in, IsTerminated records that a statement
 * is complete, and these two flags steer when ParseOperand stops or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

/// <summary>
/// Has no fields; all state lives in the parser's position and tokens and in the nodes passed
/// between methods.
/// </summary>
internal static class ExpressionParser
{
    /// <summary>
    /// Descends through nested single-child GroupContainers, so "((x))" gives the innermost group's
    /// content. The result can be null when the group has no Arguments.
    /// </summary>
    internal static SyntaxNode UnwrapGroup(SyntaxNode group)
    {
        // The walk starts at the group's Arguments node, not at the group itself.
        var node = group.Arguments;

        // For "((x))" it moves from the outer group's argument list into the inner group and stops
        // there, because that group's only child x is not a group; a level with zero or several
        // children also stops the walk.
        while (node != null && node.Nodes != null && node.Nodes.Count == 1 && node.Nodes[0].Kind == SyntaxKind.GroupContainer)
            node = node.Nodes[0];

        return node;
    }

    /// <summary>
    /// Scans forward from offset start for a balanced run of type-argument tokens and reports
    /// whether '(' follows the closing '&gt;'. depth starts at 1 because the caller is already past
    /// the opening '&lt;'. Only literals, built-in type keywords, '.', ',', '[', ']' and '?' may
    /// appear inside; any other token, or running out of tokens, gives false. For "M&lt;int,
    /// string&gt;(" the scan reaches depth 0 at '&gt;' and returns true because '(' follows, while
    /// "M&lt;int&gt; x" gives false.
    /// </summary>
    internal static bool LooksLikeTypeArguments(SyntaxParser parser, int start = 0)
    {
        var index = start;
        var depth = 1;
        var result = true;

        while (result)
        {
            var token = parser.PeekToken(index);
            if (token == null)
            {
                result = false;
                break;
            }

            if (token.Kind == SyntaxKind.LessThanToken)
            {
                depth++;
            }
            else if (token.Kind == SyntaxKind.GreaterThanToken)
            {
                depth--;
                // The '>' that matches the caller's '<' ends the scan, and the answer then depends
                // only on the token after it.
                if (depth == 0)
                {
                    index++;
                    token = parser.PeekToken(index);
                    return token != null && token.Kind == SyntaxKind.OpenParenToken;
                }
            }
            else if (token.Kind != SyntaxKind.Literal && token.Kind != SyntaxKind.BoolKeyword && token.Kind != SyntaxKind.ByteKeyword && token.Kind != SyntaxKind.CharKeyword && token.Kind != SyntaxKind.DecimalKeyword && token.Kind != SyntaxKind.DoubleKeyword && token.Kind != SyntaxKind.FloatKeyword && token.Kind != SyntaxKind.IntKeyword && token.Kind != SyntaxKind.LongKeyword && token.Kind != SyntaxKind.ObjectKeyword && token.Kind != SyntaxKind.SByteKeyword && token.Kind != SyntaxKind.ShortKeyword && token.Kind != SyntaxKind.StringKeyword && token.Kind != SyntaxKind.UIntKeyword && token.Kind != SyntaxKind.ULongKeyword && token.Kind != SyntaxKind.UShortKeyword && token.Kind != SyntaxKind.DotToken && token.Kind != SyntaxKind.OpenBracketToken && token.Kind != SyntaxKind.CloseBracketToken && token.Kind != SyntaxKind.QuestionToken && token.Kind != SyntaxKind.CommaToken)
            {
                result = false;
            }

            index++;
        }

        return result;
    }

    /// <summary>
    /// Runs the same scan as LooksLikeTypeArguments, but success needs only the balanced closing
    /// '&gt;'; no '(' has to follow. The LessThanToken case uses it to guess between a generic type
    /// and a comparison: "i &lt; 10" fails at once because a Number token is not in the allowed
    /// set, while "List&lt;int&gt;" passes.
    /// </summary>
    internal static bool HasTypeArgumentsAhead(SyntaxParser parser, int start = 0)
    {
        var result = true;
        var index = start;
        var depth = 1;

        while (result)
        {
            var token = parser.PeekToken(index);
            // Running out of tokens before the closing '>' means this cannot be a type argument
            // list.
            if (token == null)
            {
                result = false;
            }
            else if (token.Kind == SyntaxKind.LessThanToken)
            {
                depth++;
            }
            else if (token.Kind == SyntaxKind.GreaterThanToken)
            {
                depth--;
                // Leaving through break keeps result true.
                if (depth == 0)
                    break;
            }
            else if (token.Kind != SyntaxKind.Literal && token.Kind != SyntaxKind.BoolKeyword && token.Kind != SyntaxKind.ByteKeyword && token.Kind != SyntaxKind.CharKeyword && token.Kind != SyntaxKind.DecimalKeyword && token.Kind != SyntaxKind.DoubleKeyword && token.Kind != SyntaxKind.FloatKeyword && token.Kind != SyntaxKind.IntKeyword && token.Kind != SyntaxKind.LongKeyword && token.Kind != SyntaxKind.ObjectKeyword && token.Kind != SyntaxKind.SByteKeyword && token.Kind != SyntaxKind.ShortKeyword && token.Kind != SyntaxKind.StringKeyword && token.Kind != SyntaxKind.UIntKeyword && token.Kind != SyntaxKind.ULongKeyword && token.Kind != SyntaxKind.UShortKeyword && token.Kind != SyntaxKind.DotToken && token.Kind != SyntaxKind.CommaToken && token.Kind != SyntaxKind.OpenBracketToken && token.Kind != SyntaxKind.CloseBracketToken && token.Kind != SyntaxKind.QuestionToken)
            {
                result = false;
            }

            index++;
        }

        return result;
    }

    /// <summary>
    /// Decides what a lone '?' means: true for a nullable type suffix, false for a ternary
    /// operator, and null when the tokens alone cannot tell. It only looks ahead and consumes
    /// nothing.
    /// </summary>
    internal static bool? ResolveConditionalToken(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left)
    {
        var token = parser.PeekNextToken();

        // A token right after '?' that cannot start a ternary branch, such as ')', '>', ';', ']',
        // '?' or the end of input, means nullable, as in "int?)" or "List<int?>".
        if (token == null
            || token.Kind == SyntaxKind.CloseParenToken
            || token.Kind == SyntaxKind.GreaterThanToken
            || token.Kind == SyntaxKind.SemicolonToken
            || token.Kind == SyntaxKind.CloseBracketToken
            || token.Kind == SyntaxKind.QuestionToken)
            return true;

        // This is recorded before the next lookahead, because a branch opening with '{' or '(' is
        // ambiguous and is settled further down.
        var opensGroup = token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenParenToken;

        token = parser.PeekToken(1);
        // Looks one token further; an '=', ',', ';', ')' or nothing there points to a nullable
        // type followed by a name, as in "int? x = 1".
        if (token == null || token.Kind == SyntaxKind.CloseParenToken || token.Kind == SyntaxKind.EqualsToken || token.Kind == SyntaxKind.CommaToken || token.Kind == SyntaxKind.SemicolonToken)
            return true;

        // A ternary needs a ':' somewhere ahead; with none, '?' can only be a nullable mark.
        if (parser.HasTokenAhead(SyntaxKind.ColonToken) == false)
            return true;

        // A colon is ahead but the branch would open with '{' or '(', so the caller must try a
        // ternary parse on a copy of the parser.
        if (opensGroup)
            return null;

        return false;
    }

    /// <summary>
    /// Parses one step at the current token and returns the resulting node, or null when the
    /// current token ends the operand. left is the node built so far by ParseOperand; a case either
    /// absorbs it into the result and marks it IsHandled, or ignores it, and ParseOperand then
    /// reports it as unhandled. allowStatement tells whether the position is at statement level,
    /// where ',', ';', '{' and '~' take statement meanings. Many cases only reclassify the current
    /// token and recurse, so one token can pass through this switch twice.
    /// </summary>
    internal static SyntaxNode ParseExpressionNode(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, bool allowStatement)
    {
        // Null CurrentToken means the tokens have run out. Returning null ends the enclosing operand.
        if (parser.CurrentToken == null)
            return null;

        // Custom events.
        if (rules != null && rules.Handlers != null)
        {
            // Custom handlers see the parser through the callback's State and get the first say;
            // when one sets Found, its Result is returned before any built-in case runs, even when
            // that result is null.
            var callback = new ParserCallback<SyntaxParser, SyntaxNode> { State = parser };
            rules.Handlers.Invoke(callback);

            if (callback.Found)
                return callback.Result;
        }

        SyntaxNode node;
        SyntaxNode member;
        TokenInfo next;
        string alias;

        // Precedence values passed below run from 1 for assignment up to 13 for exponent.
        // ParseBinaryExpression cases defer their right side, while ParseInfixExpression cases
        // parse it at once.
        switch (parser.CurrentToken.Kind)
        {
            case SyntaxKind.Literal:
                // A literal listed in AliasKeywords is replaced by its mapped name and parsed as a
                // call. next is read before anything moves, so it is the token that follows the
                // keyword.
                if (parser.Context.AliasKeywords.Count > 0 && parser.Context.AliasKeywords.TryGetValue(parser.CurrentToken.Value, out alias))
                {
                    next = parser.PeekNextToken();

                    // With a left operand the keyword becomes a method suffix on it: if
                    // AliasKeywords maps K to M, "a K b, c" becomes a call to M on a with
                    // arguments b and c.
                    if (left != null)
                    {
                        // method
                        node = ParsePostfixOperator(parser, rules, left);
                        // ParsePostfixOperator appended the keyword token as the container's
                        // newest suffix, which is renamed and retyped in place.
                        member = node.Right.Nodes.Last();
                        member.Token.Value = alias;
                        member.Kind = SyntaxKind.MethodAccessExpression;

                        // The keyword was the last token, so the call gets an empty argument list.
                        if (next == null)
                        {
                            member.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                            break;
                        }

                        if (next.Kind == SyntaxKind.OpenParenToken)
                        {
                            ParseArgumentList(parser, rules, member);
                            break;
                        }

                        // Without parentheses each argument is taken as a single token through
                        // ConsumeNode, so "a K b + 1" passes only b and leaves "+ 1" to
                        // ParseOperand.
                        var memberArguments = new List<SyntaxNode>();
                        member.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, memberArguments);
                        memberArguments.Add(ConsumeNode(parser));
                        while (parser.IsCurrentToken(SyntaxKind.CommaToken))
                        {
                            parser.MoveNext();
                            memberArguments.Add(ConsumeNode(parser));
                        }

                        break;
                    }

                    // variable or static member
                    node = ParseTokenWithParent(parser, left);
                    node.Kind = SyntaxKind.MethodVariableOrStaticMemberAccessExpression;
                    node.Token.Value = alias;

                    if (next == null)
                    {
                        node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                        break;
                    }

                    if (next.Kind == SyntaxKind.OpenParenToken)
                    {
                        ParseArgumentList(parser, rules, node);
                        break;
                    }

                    var arguments = new List<SyntaxNode>();
                    node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, arguments);
                    arguments.Add(ConsumeNode(parser));
                    while (parser.IsCurrentToken(SyntaxKind.CommaToken))
                    {
                        parser.MoveNext();
                        arguments.Add(ConsumeNode(parser));
                    }

                    break;
                }

                // An ordinary name; a preceding left operand is hung on it as Left and marked
                // handled.
                node = ParseTokenWithParent(parser, left);
                break;

            // Constant tokens are leaves that ignore left, so ParseOperand rejects two adjacent
            // values such as "1 2".
            case SyntaxKind.Hexadecimal:
            case SyntaxKind.Number:
            case SyntaxKind.String:
            case SyntaxKind.Real:
            case SyntaxKind.Char:
                node = ConsumeNode(parser);
                break;

            case SyntaxKind.NullKeyword:
            case SyntaxKind.TrueKeyword:
            case SyntaxKind.FalseKeyword:
                node = ConsumeNode(parser);
                break;

            // Built-in type keywords are also leaves; casts and generic lists reach them as
            // operands through other cases.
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
                node = ConsumeNode(parser);
                break;

            // Precedence 9 puts 'as' with the relational operators, and its right side is deferred
            // like theirs.
            case SyntaxKind.AsKeyword:
                node = ParseBinaryExpression(parser, rules, left, 9);
                break;

            // await takes the single operand that follows into Body.
            case SyntaxKind.AwaitKeyword:
                node = ParseKeywordValue(parser, rules);
                break;

            // For "break all" and "break outer" the 'break' token is dropped, the literal after it
            // is retagged, and the dispatch repeats, which reaches ParseJumpStatement through the
            // BreakAllKeyword or BreakOuterKeyword case.
            case SyntaxKind.BreakKeyword:
                next = parser.PeekNextToken();
                if (next != null && next.Kind == SyntaxKind.Literal && next.Value == "all")
                {
                    parser.MoveNext();
                    parser.CurrentToken.Kind = SyntaxKind.BreakAllKeyword;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                    break;
                }

                if (next != null && next.Kind == SyntaxKind.Literal && next.Value == "outer")
                {
                    parser.MoveNext();
                    parser.CurrentToken.Kind = SyntaxKind.BreakOuterKeyword;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                    break;
                }

                node = ParseJumpStatement(parser);
                break;

            case SyntaxKind.CatchKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                break;

            case SyntaxKind.CheckedKeyword:
                if (parser.IsNextToken(SyntaxKind.OpenParenToken))
                {
                    // checked function "checked()"
                    node = ParseKeywordWithParens(parser, rules);
                }
                else
                {
                    // normal "checked"
                    node = ParseKeywordStatement(parser, rules);
                    ExpectSemicolon(parser, node);
                }
                break;

            // const takes the declaration that follows as its Right operand and then expects ';'.
            case SyntaxKind.ConstKeyword:
                node = ConsumeNode(parser);
                node.Right = ParseOperand(parser, rules, false, null);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.ContinueKeyword:
                node = ParseJumpStatement(parser);
                break;

            case SyntaxKind.DefaultKeyword:
                node = ParseKeywordWithParens(parser, rules);
                break;

            case SyntaxKind.DelegateKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                break;

            // The body comes first, then the keyword 'while' is required, and its parenthesised
            // condition is stored in Arguments; with no '(' the condition list is empty.
            case SyntaxKind.DoKeyword:
                node = ParseKeywordStatement(parser, rules);
                parser.RequireToken(SyntaxKind.WhileKeyword, () => ParserErrors.FormatTokenInfoError("Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken));
                ParseArgumentList(parser, rules, node);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.ElseKeyword:
                node = ParseKeywordStatement(parser, rules);
                break;

            case SyntaxKind.FinallyKeyword:
                node = ParseKeywordStatement(parser, rules);
                break;

            // for, foreach, using and while share one shape: ParseKeywordWithBlock stores the
            // parenthesised header in Arguments and the block or single statement in Body, then
            // ExpectSemicolon marks the statement terminated.
            case SyntaxKind.ForKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.ForEachKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            // The goto target is one step parsed with no left operand, so "goto label;" stores
            // just the label.
            case SyntaxKind.GotoKeyword:
                node = ConsumeNode(parser);
                node.Right = ParseExpressionNode(parser, rules, null, false);
                ExpectSemicolon(parser, node);
                break;

            // An 'else' right after an if body is stored in Right. "else if" skips the 'if', so the
            // nested if is parsed as the else branch.
            case SyntaxKind.IfKeyword:
                node = ParseKeywordWithBlock(parser, rules);

                if (parser.IsCurrentToken(SyntaxKind.ElseKeyword))
                {
                    // if else or just else
                    if (parser.IsNextToken(SyntaxKind.IfKeyword))
                        parser.MoveNext();

                    node.Right = ParseExpressionNode(parser, rules, null, false);
                }

                // At statement level an if ends the statement without a ';'; in an expression
                // position it stays open.
                node.IsTerminated = allowStatement;
                break;

            case SyntaxKind.InKeyword:
                node = ParseInfixExpression(parser, rules, left, 2);
                break;

            // "is not" is merged into one IsNotKeyword token; MoveNext skips the 'is' token
            // itself.
            case SyntaxKind.IsKeyword:
                next = parser.PeekNextToken();
                if (next != null && next.Kind == SyntaxKind.NotKeyword)
                {
                    parser.MoveNext();
                    parser.CurrentToken.Kind = SyntaxKind.IsNotKeyword;
                }

                node = ParseBinaryExpression(parser, rules, left, 9);
                break;

            case SyntaxKind.NameofKeyword:
                node = ParseKeywordWithParens(parser, rules);
                break;

            case SyntaxKind.NewKeyword:
            {
                // The 'new' token becomes the node: the type goes into Right, constructor or size
                // arguments into Arguments, and any initializer into Body.
                node = ConsumeNode(parser);

                // The predicate is true at '(', '[' or '{', or at a '.' whose member name is
                // followed by '(', '{', '[' or '<'; these are exactly the spots that the code
                // after the type parse handles.
                var typeRules = SyntaxFixupRules.ForPredicate(new Func<SyntaxParser, bool>(p =>
                    p.IsCurrentToken(SyntaxKind.OpenParenToken)
                    || p.IsCurrentToken(SyntaxKind.OpenBracketToken)
                    || p.IsCurrentToken(SyntaxKind.OpenBraceToken)
                    || (p.IsCurrentToken(SyntaxKind.DotToken)
                        && parser.PeekToken(1) != null
                        && (parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken
                            || parser.PeekToken(1).Kind == SyntaxKind.OpenBraceToken
                            || parser.PeekToken(1).Kind == SyntaxKind.OpenBracketToken
                            || parser.PeekToken(1).Kind == SyntaxKind.LessThanToken))));

                node.Right = ParseOperand(parser, typeRules, false, null);

                // For "new A.B(...)" the dot is retyped as member access and dispatched with the
                // parsed type as left, so B becomes a suffix on the type.
                if (parser.IsCurrentToken(SyntaxKind.DotToken)
                    && parser.PeekToken(1) != null
                    && (parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken || parser.PeekToken(1).Kind == SyntaxKind.OpenBracketToken || parser.PeekToken(1).Kind == SyntaxKind.OpenBraceToken))
                {
                    parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    node.Right = ParseExpressionNode(parser, rules, node.Right, false);
                }
                else if (parser.IsCurrentToken(SyntaxKind.DotToken) && parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.LessThanToken)
                {
                    parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    node.Right = ParseExpressionNode(parser, rules, node.Right, false);

                    member = node.Right.Right.Nodes.Last();
                    member.Kind = SyntaxKind.MethodGenericAccessExpression;
                    ParseGenericArguments(parser, rules, member);
                    member.Nodes = member.Arguments.Nodes;
                }

                // '(' gives constructor arguments and '[' gives bracket arguments, both stored in
                // the new node's Arguments.
                if (parser.IsCurrentToken(SyntaxKind.OpenParenToken))
                    ParseArgumentList(parser, rules, node);
                else if (parser.IsCurrentToken(SyntaxKind.OpenBracketToken))
                    ParseBracketArguments(parser, rules, node);

                if (parser.IsCurrentToken(SyntaxKind.OpenBraceToken))
                {
                    // A fresh rules object marks the braces as an initializer. ParseBlockBody
                    // hands rules to the element list only for a 'new' node, so nested braces
                    // inside see IsInitializer when they choose their kind.
                    var initializerRules = new SyntaxFixupRules();
                    initializerRules.IsInitializer = true;

                    ParseBlockBody(parser, initializerRules, node);
                }

                if (node.Body != null && node.Body.Kind == SyntaxKind.BodyContainer && node.Body.Nodes != null)
                {
                    var items = node.Body.Nodes;

                    // Repairs a list of nested braces. The first "{...}" element ends as its own
                    // terminated statement, and the comma after it opens a CommaContainer whose
                    // first slot is null because it had no left operand. The first element is
                    // moved into that slot, so [B0, Comma(null, B1, B2)] becomes [Comma(B0, B1,
                    // B2)].
                    if (items.Count == 2 && items[0].Kind == SyntaxKind.BodyExpression && items[1].Kind == SyntaxKind.CommaContainer)
                    {
                        if (items[1].Nodes != null && items[1].Nodes.Count > 0 && items[1].Nodes[0] == null)
                        {
                            var first = items[0];
                            items.Remove(first);
                            items[0].Nodes.RemoveAt(0);
                            items[0].Nodes.Insert(0, first);
                        }
                    }

                    // A trailing comma, as in "{ a, b, }", leaves a null last item because the
                    // operand after it stops at '}'; that null is dropped, leaving [a, b].
                    if (items.Count == 1 && items[0].Kind == SyntaxKind.CommaContainer)
                    {
                        if (items[0].Nodes != null && items[0].Nodes.Count > 0 && items[0].Nodes.Last() == null)
                            items[0].Nodes.RemoveAt(items[0].Nodes.Count - 1);
                    }
                }

                break;
            }

            // out and ref take the operand that follows into Right.
            case SyntaxKind.OutKeyword:
                node = ConsumeNode(parser);
                node.Right = ParseOperand(parser, rules, false, null);
                break;

            // Member declarations: modifiers are skipped one by one until a non-modifier. That
            // last node is kept as Left, and the token after it is used as the name in Right.
            case SyntaxKind.PublicKeyword:
            case SyntaxKind.AddMethodKeyword:
            {
                // The first keyword is skipped and not kept. ParseAccessSuffix then reads each
                // further token, with any dotted path, '?' or generic arguments, and the loop goes
                // on while what it read is another modifier.
                parser.MoveNext();
                var modifier = ParseAccessSuffix(parser, rules);

                while (modifier.Kind == SyntaxKind.PublicKeyword || modifier.Kind == SyntaxKind.StaticKeyword || modifier.Kind == SyntaxKind.VirtualKeyword || modifier.Kind == SyntaxKind.OverrideKeyword || modifier.Kind == SyntaxKind.AsyncKeyword || modifier.Kind == SyntaxKind.PrivateKeyword || modifier.Kind == SyntaxKind.InternalKeyword || modifier.Kind == SyntaxKind.ProtectedKeyword)
                {
                    modifier = ParseAccessSuffix(parser, rules);
                }

                var nameToken = parser.CurrentToken;
                // ParseKeywordWithBlock consumes the name token and reads the parameter list into
                // Arguments and the body into Body. The node's Kind is then set to
                // AddMethodKeyword, whichever keyword began the declaration.
                node = ParseKeywordWithBlock(parser, rules);

                node.Left = modifier;
                node.Right = new SyntaxNode(nameToken);
                node.Kind = SyntaxKind.AddMethodKeyword;

                // MarkStatementEnd ends the declaration without looking for ';'.
                MarkStatementEnd(parser, node);
                break;
            }

            case SyntaxKind.RefKeyword:
                node = ConsumeNode(parser);
                node.Right = ParseOperand(parser, rules, false, null);
                break;

            case SyntaxKind.ReturnKeyword:
                node = ParseKeywordValue(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.SizeOfKeyword:
                node = ParseKeywordWithParens(parser, rules);
                break;

            case SyntaxKind.SwitchKeyword:
                node = ParseSwitchStatement(parser, rules);
                break;

            // The 'this' token is dropped and replaced by a bare ThisKeyword node, and whatever
            // follows is parsed as an operand into Body.
            case SyntaxKind.ThisKeyword:
                parser.MoveNext();
                node = new SyntaxNode(SyntaxKind.ThisKeyword);
                node.Body = ParseOperand(parser, rules, false, null);
                break;

            case SyntaxKind.ThrowKeyword:
                node = ParseKeywordValue(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            // Any number of catch clauses are collected into Nodes, and an optional finally goes
            // into Right.
            case SyntaxKind.TryKeyword:
                node = ParseKeywordStatement(parser, rules);
                node.Nodes = new List<SyntaxNode>();

                while (parser.IsCurrentToken(SyntaxKind.CatchKeyword))
                {
                    // Each catch re-enters this method and is parsed by the CatchKeyword case as a
                    // keyword with parentheses and a block.
                    node.Nodes.Add(ParseExpressionNode(parser, rules, null, false));
                }

                if (parser.IsCurrentToken(SyntaxKind.FinallyKeyword))
                    node.Right = ParseExpressionNode(parser, rules, null, false);

                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.DefinedKeyword:
                node = ParseKeywordWithParens(parser, rules);
                break;

            case SyntaxKind.TypeOfKeyword:
                node = ParseTypeOf(parser, rules);
                break;

            case SyntaxKind.UncheckedKeyword:
                if (parser.IsNextToken(SyntaxKind.OpenParenToken))
                {
                    node = ParseKeywordWithParens(parser, rules);
                }
                else
                {
                    node = ParseKeywordStatement(parser, rules);
                    ExpectSemicolon(parser, node);
                }
                break;

            case SyntaxKind.UsingKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.WhileKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            // These keywords have no case of their own; ThrowUnsupportedKeyword always throws, so
            // the assignment to node never completes.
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

            // A closer returns null without consuming it, which ends the current operand and
            // leaves the token for the enclosing ConsumeToken call.
            case SyntaxKind.CloseParenToken:
            case SyntaxKind.CloseBraceToken:
            case SyntaxKind.CloseBracketToken:
                node = NoNode(parser);
                break;

            case SyntaxKind.ColonToken:
                // In a call argument list, ':' is a named-argument separator at
                // precedence 2. Otherwise it closes a label and ends the statement.
                if (rules != null && rules.IsCallArgumentList)
                {
                    node = ParseInfixExpression(parser, null, left, 2);
                    break;
                }

                node = ParseTokenWithParent(parser, left);
                ExpectSemicolon(parser, node);
                break;

            // Outside statement level a comma returns null and ends the current item; that is how
            // each item parsed in the loop below stops at the next comma.
            case SyntaxKind.CommaToken:
                if (allowStatement == false)
                {
                    node = NoNode(parser);
                }
                else
                {
                    // The operand before the first comma becomes the first item. It is null when
                    // the comma opens the operand, which the 'new' initializer repair depends on.
                    node = new SyntaxNode(SyntaxKind.CommaContainer, new List<SyntaxNode> { left });
                    if (left != null)
                        left.IsHandled = true;

                    var afterNumber = false;

                    while (parser.IsCurrentToken(SyntaxKind.CommaToken))
                    {
                        // Records whether a number token is directly followed by comma and then
                        // another number. HasAdjacentNumbers and AdjacentNumberToken keep the first such token so
                        // ParseExpressionList can report it.
                        if (node.HasAdjacentNumbers == false && parser.Position > 0)
                        {
                            var previous = parser.PeekToken(-2);
                            afterNumber = previous != null && previous.Kind == SyntaxKind.Number;
                        }

                        parser.MoveNext();

                        if (node.HasAdjacentNumbers == false && afterNumber && parser.CurrentToken != null && parser.CurrentToken.Kind == SyntaxKind.Number)
                        {
                            node.HasAdjacentNumbers = true;
                            node.AdjacentNumberToken = parser.CurrentToken;
                        }

                        // Items are parsed with allowStatement false, so each stops at the next
                        // comma or closer and does not open a nested comma list.
                        var item = ParseOperand(parser, rules, false, null);
                        node.Nodes.Add(item);
                    }
                }
                break;

            case SyntaxKind.DotToken:
            {
                // Classifies the dot by what follows its member name: "a.M(" is a method call,
                // "a.M<int>(" is a generic method call once LooksLikeTypeArguments confirms the
                // list, and anything else is plain member access. The dot is then dispatched again
                // under its new Kind.
                var dotToken = parser.CurrentToken;

                if (parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken)
                    dotToken.Kind = SyntaxKind.MethodAccessExpression;
                else if (parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.LessThanToken && LooksLikeTypeArguments(parser, 2))
                    dotToken.Kind = SyntaxKind.MethodGenericAccessExpression;
                else
                    dotToken.Kind = SyntaxKind.SimpleMemberAccessExpression;

                // Inside a generic argument list, ".<" is never a generic
                // call. It stays a plain member access.
                if (rules != null && rules.IsGenericArgumentList && parser.CurrentToken.Kind == SyntaxKind.MethodGenericAccessExpression)
                    parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;

                node = ParseExpressionNode(parser, rules, left, false);
                break;
            }

            // With UseEqualsAssignmentAsEqualsOperator set, '=' compares at precedence 8;
            // otherwise it assigns at precedence 1 and groups to the right. allowStatement is
            // passed through unchanged.
            case SyntaxKind.EqualsToken:
                if (parser.Context.UseEqualsAssignmentAsEqualsOperator)
                {
                    parser.CurrentToken.Kind = SyntaxKind.EqualsExpression;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                }
                else
                {
                    parser.CurrentToken.Kind = SyntaxKind.SimpleAssignmentExpression;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                }
                break;

            case SyntaxKind.ExclamationToken:
                parser.CurrentToken.Kind = SyntaxKind.LogicalNotExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            // Two '>' tokens in a row are merged into one ">>" right shift: MoveNext skips the
            // first and the second is rewritten. A single '>' is a comparison.
            case SyntaxKind.GreaterThanToken:
                next = parser.PeekNextToken();
                if (next != null && next.Kind == SyntaxKind.GreaterThanToken)
                {
                    parser.MoveNext();

                    parser.CurrentToken.Value = ">>";
                    parser.CurrentToken.Kind = SyntaxKind.RightShiftExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else
                {
                    parser.CurrentToken.Kind = SyntaxKind.GreaterThanExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;

            case SyntaxKind.LessThanToken:
            {
                // Generic type arguments are guessed first. The saved position and leftCopy let a
                // failed generic parse be retried as a comparison; only a guessed generic is
                // retried, and an exception from a comparison parse propagates.
                parser.CurrentToken.Kind = HasTypeArgumentsAhead(parser, 0) ? SyntaxKind.GenericTypeExpression : SyntaxKind.LessThanExpression;

                var kind = parser.CurrentToken.Kind;
                var index = parser.Position;
                var leftCopy = left != null ? left.CloneWithArguments() : null;

                try
                {
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                catch
                {
                    if (kind == SyntaxKind.GenericTypeExpression)
                    {
                        if (left != null)
                            left = leftCopy;

                        // Rewinds to the '<' and retags it, so the second pass reaches the
                        // relational case at precedence 9 with leftCopy, taken before the first
                        // attempt, as its left operand.
                        parser.ResetPosition(index);
                        parser.CurrentToken.Kind = SyntaxKind.LessThanExpression;

                        node = ParseExpressionNode(parser, rules, left, false);
                    }
                    else
                        throw;
                }

                break;
            }

            // Without a left operand '--', '-', '+' and '++' are prefix operators; after one they
            // are postfix decrement, subtraction, addition and postfix increment.
            case SyntaxKind.MinusMinusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.PreDecrementExpression : SyntaxKind.PostDecrementExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.MinusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.UnaryMinusExpression : SyntaxKind.SubtractExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.OpenBraceToken:
                // Chooses what a '{' starts. A number alone in braces, such as "{0}", is a
                // parameter placeholder. In an initializer context anything else is a
                // body. At statement level a leading number makes the case ambiguous. Elsewhere
                // the braces are an anonymous body.
                if (rules != null && rules.IsInitializer)
                {
                    parser.CurrentToken.Kind = parser.IsNextToken(SyntaxKind.Number) && parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.CloseBraceToken
                        ? SyntaxKind.AnonymousBodyOrParameterExpression
                        : SyntaxKind.BodyExpression;
                }
                else if (allowStatement)
                {
                    // At statement level any number right after '{' is enough for the ambiguous
                    // kind, while the other two branches also need the '}' right after the number,
                    // as in "{0}".
                    parser.CurrentToken.Kind = parser.IsNextToken(SyntaxKind.Number) ? SyntaxKind.AnonymousBodyOrParameterExpression : SyntaxKind.BodyExpression;
                }
                else
                {
                    parser.CurrentToken.Kind = parser.IsNextToken(SyntaxKind.Number) && parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.CloseBraceToken
                        ? SyntaxKind.ParameterExpression
                        : SyntaxKind.AnonymousBodyContainer;
                }

                node = ParseExpressionNode(parser, rules, left, false);
                break;

            // '[' after an operand is an index suffix.
            case SyntaxKind.OpenBracketToken:
                parser.CurrentToken.Kind = SyntaxKind.IndexAccessExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.OpenParenToken:
                if (left == null)
                {
                    // Without a left operand '(' opens a group, a cast or a lambda parameter list.
                    // The contents are parsed first into left.Arguments, and the token after ')'
                    // decides which; start marks the '(' for a possible second read.
                    var start = parser.Position;
                    left = new SyntaxNode(parser.CurrentToken);

                    ParseArgumentList(parser, rules, left);

                    // The input ended after ')', so the parentheses are a plain group.
                    if (parser.CurrentToken == null)
                    {
                        node = left.Arguments;
                        node.Kind = SyntaxKind.GroupContainer;
                    }
                    else if (parser.CurrentToken.Kind == SyntaxKind.SimpleLambdaExpression)
                    {
                        // "(a, b) => ..." dispatches '=>' again with the parenthesised node as its
                        // left side.
                        node = ParseExpressionNode(parser, rules, left, false);
                    }
                    else if (parser.CurrentToken.Kind == SyntaxKind.Literal || parser.CurrentToken.Kind == SyntaxKind.OpenParenToken || parser.CurrentToken.Kind == SyntaxKind.Hexadecimal || parser.CurrentToken.Kind == SyntaxKind.Number || parser.CurrentToken.Kind == SyntaxKind.Real || parser.CurrentToken.Kind == SyntaxKind.Char || parser.CurrentToken.Kind == SyntaxKind.String || parser.CurrentToken.Kind == SyntaxKind.NullKeyword)
                    {
                        // A value right after ')' makes a cast, as in "(int)x", "(T)(y)" or
                        // "(string)null".
                        node = left;
                        node.Kind = SyntaxKind.CastExpression;
                        node = ParseCast(parser, rules, null, node);
                    }
                    else
                    {
                        // "(x)-1" could be a subtraction or a cast of -1, so the contents of the
                        // parentheses decide through isValueExpression.
                        if (parser.CurrentToken.Kind == SyntaxKind.MinusToken || parser.CurrentToken.Kind == SyntaxKind.PlusToken)
                        {
                            var operand = parser.PeekToken(0);
                            if (operand != null && (operand.Kind == SyntaxKind.Literal || operand.Kind == SyntaxKind.OpenParenToken || operand.Kind == SyntaxKind.Hexadecimal || operand.Kind == SyntaxKind.Number || operand.Kind == SyntaxKind.Real || operand.Kind == SyntaxKind.Char))
                            {
                                var inner = UnwrapGroup(left);
                                var end = parser.Position;
                                var isValueExpression = false;

                                if (inner.Nodes.Count == 1 && inner.Nodes[0].Kind == SyntaxKind.MethodVariableOrStaticMemberAccessExpression)
                                {
                                    // A parenthesised call result such as "(f())-1" is a value, so
                                    // the '-' is a subtraction.
                                    isValueExpression = true;
                                }
                                else if (inner.Nodes.Count == 1 && (inner.Nodes[0].Kind == SyntaxKind.UnaryContainer || inner.Nodes[0].Kind == SyntaxKind.Literal))
                                {
                                    // A single name or suffixed name is read again from the '(' as
                                    // a type path.
                                    parser.ResetPosition(start);
                                    // Every opening parenthesis is skipped, so "((T))-1" also
                                    // reaches the name.
                                    while (parser.IsCurrentToken(SyntaxKind.OpenParenToken))
                                    {
                                        parser.MoveNext();
                                    }

                                    try
                                    {
                                        var typeNode = ParseAccessSuffix(parser, rules);
                                        Type aliasType = null;

                                        // A first name listed in AliasTypes starts a reflection
                                        // walk: each dotted member replaces aliasType with its
                                        // event handler, field, property or return type, and any
                                        // other member kind throws.
                                        if (typeNode.Token != null
                                            && parser.Context.AliasTypes != null
                                            && parser.Context.AliasTypes.TryGetValue(typeNode.Token.ToString(), out aliasType))
                                        {
                                            while (parser.IsCurrentToken(SyntaxKind.SimpleMemberAccessExpression))
                                            {
                                                parser.MoveNext();
                                                typeNode = ParseAccessSuffix(parser, rules);
                                                if (typeNode.Token == null)
                                                    break;

                                                // First throws when the type has no member of that
                                                // name; the empty catch below then leaves
                                                // isValueExpression false.
                                                var memberInfo = aliasType.GetMember(typeNode.Token.ToString()).First();
                                                switch (memberInfo.MemberType)
                                                {
                                                    case MemberTypes.Event:
                                                        aliasType = ((EventInfo)memberInfo).EventHandlerType;
                                                        break;
                                                    case MemberTypes.Field:
                                                        aliasType = ((FieldInfo)memberInfo).FieldType;
                                                        break;
                                                    case MemberTypes.Method:
                                                        aliasType = ((MethodInfo)memberInfo).ReturnType;
                                                        break;
                                                    case MemberTypes.Property:
                                                        aliasType = ((PropertyInfo)memberInfo).PropertyType;
                                                        break;
                                                    default:
                                                        throw new Exception();
                                                }
                                            }

                                            if (aliasType != null)
                                            {
                                                // Nullable<T> is unwrapped, so an int? member counts
                                                // as int.
                                                var underlyingType = Nullable.GetUnderlyingType(aliasType);
                                                aliasType = underlyingType != null ? underlyingType : aliasType;
                                            }

                                            // Only primitive or enum value types count as values;
                                            // a string field does not, since string is a class.
                                            isValueExpression = aliasType != null && aliasType.IsClass == false && (aliasType.IsPrimitive || aliasType.IsEnum);
                                        }
                                        else
                                        {
                                            // A name that is not an alias type is a value unless
                                            // the path starts with "system" in any letter case, so
                                            // "(System.Int32)-1" stays a cast candidate while
                                            // "(x)-1" subtracts.
                                            isValueExpression = typeNode.Token == null || !typeNode.Token.ToString().Equals("system", StringComparison.OrdinalIgnoreCase);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // The position is restored to just after ')' whether or not
                                    // the second read succeeded.
                                    parser.ResetPosition(end);
                                }

                                // Not a value, and the contents are empty, one node that is not a
                                // constant or a unary or binary container, or one unary container
                                // with suffixes and no prefix: this makes a cast. Anything else is
                                // a group, and the sign is left for the binary parse that follows.
                                if (isValueExpression == false
                                    && (inner.Nodes.Count == 0
                                        || (inner.Nodes.Count == 1
                                            && (inner.Nodes.Any(n => n.Kind == SyntaxKind.UnaryContainer || n.Kind == SyntaxKind.Hexadecimal || n.Kind == SyntaxKind.Number || n.Kind == SyntaxKind.Char || n.Kind == SyntaxKind.BinaryContainer || n.Kind == SyntaxKind.Real || n.Kind == SyntaxKind.String) == false
                                                || (inner.Nodes[0].Kind == SyntaxKind.UnaryContainer && inner.Nodes[0].Left == null && inner.Nodes[0].Right != null)))))
                                {
                                    node = left;
                                    node.Kind = SyntaxKind.CastExpression;
                                    node = ParseCast(parser, rules, null, node);
                                    break;
                                }

                                node = left.Arguments;
                                node.Kind = SyntaxKind.GroupContainer;
                                break;
                            }
                        }

                        // Any other token after ')' makes the parentheses a plain group.
                        node = left.Arguments;
                        node.Kind = SyntaxKind.GroupContainer;
                    }
                }
                else
                {
                    // '(' after an operand is a call. A bare name, an unsuffixed unary container
                    // around a name such as "-f", or a container whose only suffix is a generic
                    // type, as in "Foo<int>(...)", calls that name directly; any other operand
                    // gets the call as a suffix.
                    var isVariableCall = left.Kind == SyntaxKind.Literal
                        || (left.Kind == SyntaxKind.UnaryContainer && left.Body.Kind == SyntaxKind.Literal && left.Right == null)
                        || (left.Kind == SyntaxKind.UnaryContainer && left.Right != null && left.Right.Nodes != null && left.Right.Nodes.Count == 1 && left.Right.Nodes[0].Kind == SyntaxKind.GenericTypeExpression);

                    parser.CurrentToken.Kind = isVariableCall ? SyntaxKind.MethodVariableOrStaticMemberAccessExpression : SyntaxKind.MethodAccessExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;

            case SyntaxKind.PlusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.UnaryPlusExpression : SyntaxKind.AddExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.PlusPlusToken:
                parser.CurrentToken.Kind = left == null ? SyntaxKind.PreIncrementExpression : SyntaxKind.PostIncrementExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.QuestionToken:
                // check for null-conditional operators
                next = parser.PeekNextToken();
                // "?." and "?[" each become one token: the '?' is skipped and the '.' or '[' is
                // retagged as the conditional form.
                if (next != null && next.Kind == SyntaxKind.DotToken)
                {
                    parser.MoveNext();

                    parser.CurrentToken.Kind = SyntaxKind.ConditionalMemberAccessExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else if (next != null && next.Kind == SyntaxKind.OpenBracketToken)
                {
                    parser.MoveNext();

                    parser.CurrentToken.Kind = SyntaxKind.ConditionalIndexAccessExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else
                {
                    // null from ResolveConditionalToken means undecided, and the
                    // ConditionalExpressionOrNullableTypeExpression case settles it with a trial
                    // parse.
                    var isNullable = ResolveConditionalToken(parser, rules, left);
                    if (isNullable.HasValue)
                        parser.CurrentToken.Kind = isNullable.Value ? SyntaxKind.NullableTypeExpression : SyntaxKind.ConditionalExpression;
                    else
                        parser.CurrentToken.Kind = SyntaxKind.ConditionalExpressionOrNullableTypeExpression;

                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;

            case SyntaxKind.SemicolonToken:
                // At statement level ';' closes the left operand; elsewhere it returns null so the
                // ';' stays for the enclosing statement.
                node = allowStatement ? ParseEmptyStatement(parser, left) : NoNode(parser);
                break;

            case SyntaxKind.TildeToken:
                // At statement level '~' may begin a dispose-type form as well as a bitwise not;
                // both kinds are parsed as prefix operators.
                parser.CurrentToken.Kind = allowStatement ? SyntaxKind.DisposeTypeOrBitwiseNotExpression : SyntaxKind.BitwiseNotExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.BodyExpression:
                // The token is a '{' retagged earlier; its Kind is set back so that ParseBlockBody
                // recognises and consumes the brace.
                node = new SyntaxNode(parser.CurrentToken);
                parser.CurrentToken.Kind = SyntaxKind.OpenBraceToken;

                ParseBlockBody(parser, rules, node);
                ExpectSemicolon(parser, node);
                break;

            // Assignments join at once at precedence 1, and the right grouping in CombineBinary
            // makes "a = b = c" assign b = c first.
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
                node = ParseInfixExpression(parser, rules, left, 1);
                break;

            // '=>' and '??' join at once at precedence 2, so "x => y => z" and "a ?? b ?? c" group
            // to the right.
            case SyntaxKind.SimpleLambdaExpression:
            case SyntaxKind.CoalesceExpression:
                node = ParseInfixExpression(parser, rules, left, 2);
                break;

            case SyntaxKind.ConditionalExpression:
            {
                // tag for ternary parsing
                var conditional = new SyntaxNode(parser.CurrentToken) { Precedence = 2 };

                parser.MoveNext();
                // The true branch ends at ':' through a rule on ColonToken, and ExpectToken
                // reports a missing colon. ParseInfixExpression then takes the current token as
                // the operator that joins whenTrue to the false branch.
                var whenTrue = ParseOperand(parser, SyntaxFixupRules.ForKinds(new[] { SyntaxKind.ColonToken }), false, null);
                parser.ExpectToken(SyntaxKind.ColonToken, () => ParserErrors.FormatTokenInfoError("Missing colon operator ':' for ternary expression at position {1} near \"{2}\".", parser.CurrentToken));
                var branches = ParseInfixExpression(parser, rules, whenTrue, 2);
                // '?' and ':' both have precedence 2, so CombineBinary climbs past ':' and makes
                // '?' the root: "c ? a : b" becomes ?(c, :(a, b)).
                node = CombineBinary(conditional, left, branches);
                left.IsHandled = true;
                break;
            }

            // The undecided '?' case parses the true branch on a copy from Clone, so the real parser
            // position is not moved. A ':' after that branch confirms a ternary; otherwise '?' is
            // a nullable type suffix.
            case SyntaxKind.ConditionalExpressionOrNullableTypeExpression:
            {
                var lookahead = parser.Clone();
                lookahead.CurrentToken.Kind = SyntaxKind.ConditionalExpression;
                lookahead.MoveNext();
                ParseOperand(lookahead, SyntaxFixupRules.ForKinds(new[] { SyntaxKind.ColonToken }), false, null);

                // The trial ran on the clone, so the real parser still sits on the '?'; only where
                // the clone stopped is checked.
                if (lookahead.IsCurrentToken(SyntaxKind.ColonToken) == false)
                {
                    parser.CurrentToken.Kind = SyntaxKind.NullableTypeExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else
                {
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;
            }

            // The binary cases below defer their right side through ParseBinaryExpression and
            // differ only in precedence, from 3 for '||' up to 12 for '*', '/' and '%'.
            case SyntaxKind.LogicalOrExpression:
                node = ParseBinaryExpression(parser, rules, left, 3);
                break;

            case SyntaxKind.LogicalAndExpression:
                node = ParseBinaryExpression(parser, rules, left, 4);
                break;

            case SyntaxKind.BitwiseOrExpression:
                node = ParseBinaryExpression(parser, rules, left, 5);
                break;

            case SyntaxKind.ExclusiveOrExpression:
                // With UseCaretForExponent set, '^' is exponentiation at 13, joined at once and
                // grouping to the right; otherwise it is exclusive or at 6.
                if (parser.Context.UseCaretForExponent)
                    node = ParseInfixExpression(parser, rules, left, 13);
                else
                    node = ParseBinaryExpression(parser, rules, left, 6);
                break;

            case SyntaxKind.BitwiseAndExpression:
                node = ParseBinaryExpression(parser, rules, left, 7);
                break;

            case SyntaxKind.EqualsExpression:
            case SyntaxKind.NotEqualsExpression:
                node = ParseBinaryExpression(parser, rules, left, 8);
                break;

            case SyntaxKind.LessThanExpression:
            case SyntaxKind.LessThanOrEqualExpression:
            case SyntaxKind.GreaterThanExpression:
            case SyntaxKind.GreaterThanOrEqualExpression:
                node = ParseBinaryExpression(parser, rules, left, 9);
                break;

            case SyntaxKind.LeftShiftExpression:
            case SyntaxKind.RightShiftExpression:
                node = ParseBinaryExpression(parser, rules, left, 10);
                break;

            case SyntaxKind.AddExpression:
            case SyntaxKind.SubtractExpression:
                node = ParseBinaryExpression(parser, rules, left, 11);
                break;

            case SyntaxKind.MultiplyExpression:
            case SyntaxKind.DivideExpression:
            case SyntaxKind.ModuloExpression:
                node = ParseBinaryExpression(parser, rules, left, 12);
                break;

            // A prefix operator takes the next single step as its operand.
            case SyntaxKind.UnaryPlusExpression:
            case SyntaxKind.UnaryMinusExpression:
            case SyntaxKind.BitwiseNotExpression:
            case SyntaxKind.LogicalNotExpression:
            case SyntaxKind.PreIncrementExpression:
            case SyntaxKind.PreDecrementExpression:
                node = ParsePrefixOperator(parser, rules, left);
                break;

            case SyntaxKind.CastExpression:
                // left here is the cast's type node, passed as the operator node and not as a left
                // operand.
                node = ParseCast(parser, rules, null, left);
                break;

            // Postfix operators and the nullable '?' become suffixes on the left operand's unary
            // container.
            case SyntaxKind.PostIncrementExpression:
            case SyntaxKind.PostDecrementExpression:
            case SyntaxKind.NullableTypeExpression:
                node = ParsePostfixOperator(parser, rules, left);
                break;

            case SyntaxKind.SimpleMemberAccessExpression:
                // The dot becomes a suffix, and the member name after it is stored in that
                // suffix's Body.
                node = ParsePostfixOperator(parser, rules, left);
                node.Right.Nodes.Last().Body = ConsumeNode(parser);
                break;

            case SyntaxKind.ConditionalMemberAccessExpression:
                // "?.M(" is a conditional method call; "?.M<...>" becomes a conditional generic
                // call once HasTypeArgumentsAhead finds the closing '>', with no check for '(';
                // anything else is conditional member access.
                if (parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.OpenParenToken)
                {
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalMethodAccessExpression;
                    node = ParsePostfixOperator(parser, rules, left);
                    member = node.Right.Nodes.Last();
                    member.Body = ConsumeNode(parser);
                    ParseCallArguments(parser, rules, member);
                }
                else if (parser.PeekToken(1) != null && parser.PeekToken(1).Kind == SyntaxKind.LessThanToken && HasTypeArgumentsAhead(parser, 2))
                {
                    parser.CurrentToken.Kind = SyntaxKind.ConditionalMethodGenericAccessExpression;
                    node = ParsePostfixOperator(parser, rules, left);
                    member = node.Right.Nodes.Last();
                    member.Body = ConsumeNode(parser);

                    ParseGenericArguments(parser, rules, member);
                    // Type arguments are copied into Nodes before ParseCallArguments replaces
                    // Arguments with the call arguments.
                    member.Nodes = member.Arguments.Nodes;
                    ParseCallArguments(parser, rules, member);
                }
                else
                {
                    node = ParsePostfixOperator(parser, rules, left);
                    node.Right.Nodes.Last().Body = ConsumeNode(parser);
                }
                break;

            case SyntaxKind.ConditionalIndexAccessExpression:
            case SyntaxKind.IndexAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                // The bracket contents are stored on the newest suffix, not on the container.
                ParseBracketArguments(parser, rules, node.Right.Nodes.Last());
                break;

            case SyntaxKind.GenericTypeExpression:
                node = ParsePostfixOperator(parser, rules, left);
                ParseGenericArguments(parser, rules, node.Right.Nodes.Last());
                break;

            case SyntaxKind.MethodAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                member = node.Right.Nodes.Last();
                member.Body = ConsumeNode(parser);

                ParseCallArguments(parser, rules, member);
                break;

            case SyntaxKind.MethodGenericAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                member = node.Right.Nodes.Last();
                member.Body = ConsumeNode(parser);

                ParseGenericArguments(parser, rules, member);
                member.Nodes = member.Arguments.Nodes;

                ParseCallArguments(parser, rules, member);
                break;

            case SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
            {
                // variable
                node = left;
                // The name being called is left itself, or, for an unsuffixed unary container
                // around a name, the name inside it, and it takes this call kind and the
                // arguments. The node returned is still left, so ParseOperand sees the same node
                // and does not report it as unhandled.
                var target = node;
                if (node.Kind == SyntaxKind.UnaryContainer && left.Body.Kind == SyntaxKind.Literal)
                {
                    if (left.Right == null)
                        target = node.Body;
                }

                target.Kind = parser.CurrentToken.Kind;
                // The current token is retagged as '(' so that ParseArgumentList consumes the
                // parenthesised arguments.
                parser.CurrentToken.Kind = SyntaxKind.OpenParenToken;

                ParseArgumentList(parser, rules, target);
                break;
            }

            case SyntaxKind.HashToken:
            case SyntaxKind.ColonColonToken:
            case SyntaxKind.MinusGreaterThanToken:
                node = ThrowUnsupportedOperator(parser);
                break;

            case SyntaxKind.AnonymousBodyContainer:
                // ConsumeNode builds the node from the brace and moves on; StepBack returns to
                // that brace, which is retagged as '{' so ParseBlockBody parses the braces into
                // Body.
                node = ConsumeNode(parser);

                parser.StepBack();
                parser.CurrentToken.Kind = SyntaxKind.OpenBraceToken;

                ParseBlockBody(parser, rules, node);
                break;

            case SyntaxKind.AnonymousBodyOrParameterExpression:
                node = ConsumeNode(parser);

                parser.StepBack();
                parser.CurrentToken.Kind = SyntaxKind.OpenBraceToken;

                ParseBlockBody(parser, rules, node);
                break;

            // Date and time tokens are leaves.
            case SyntaxKind.DateTimeExpression:
            case SyntaxKind.TimeExpression:
                node = ConsumeNode(parser);
                break;

            case SyntaxKind.BreakAllKeyword:
                node = ParseJumpStatement(parser);
                break;

            case SyntaxKind.BreakOuterKeyword:
                node = ParseJumpStatement(parser);
                break;

            // The alternative exclusive-or and exponent forms mirror the cases above: assignments
            // at 1 and exponent at 13 join at once, and exclusive or at 6 is deferred.
            case SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
            case SyntaxKind.ExponentAssignmentExpression:
                node = ParseInfixExpression(parser, rules, left, 1);
                break;

            // A range joins at once at precedence 2.
            case SyntaxKind.RangeArrayExpression:
                node = ParseInfixExpression(parser, rules, left, 2);
                break;

            case SyntaxKind.ExclusiveOrAlternativeExpression:
                node = ParseBinaryExpression(parser, rules, left, 6);
                break;

            case SyntaxKind.ExponentExpression:
                node = ParseInfixExpression(parser, rules, left, 13);
                break;

            case SyntaxKind.DisposeTypeOrBitwiseNotExpression:
                node = ParsePrefixOperator(parser, rules, left);
                break;

            case SyntaxKind.ParameterExpression:
            {
                // "{0}" is three tokens, '{', a number and '}'. Their values are joined into one
                // ParameterExpression token that spans from the start of '{' to the end of '}',
                // and the parser is left after the '}'.
                var text = parser.CurrentToken.ParserText;
                var from = parser.CurrentToken.startPosition;
                var name = parser.CurrentToken.Value;

                parser.MoveNext();
                name += parser.CurrentToken.Value;

                parser.MoveNext();
                name += parser.CurrentToken.Value;
                var to = parser.CurrentToken.endPosition;

                parser.MoveNext();
                node = new SyntaxNode(new TokenInfo(SyntaxKind.ParameterExpression, name, text, from, to));
                break;
            }

            default:
                // Any kind not listed, including a raw token that no earlier case retags, ends
                // parsing with an error.
                throw ParserErrors.FormatTokenInfoError("Unsupported token \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken);
        }

        return node;
    }

    /// <summary>
    /// The right side is not parsed here. The operator token gets its precedence, the parser moves
    /// past it, and a PendingExpression is returned whose Resolve joins left with the right side
    /// once ParseOperand has built it. ParseOperand resolves pending operators last first, so each
    /// Resolve receives the finished container of everything to its right.
    /// </summary>
    internal static SyntaxNode ParseBinaryExpression(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, int precedence)
    {
        var operatorNode = new SyntaxNode(parser.CurrentToken) { Precedence = precedence };
        parser.MoveNext();

        return new SyntaxNode(SyntaxKind.PendingExpression)
        {
            Resolve = new Func<SyntaxNode, SyntaxNode>(right => AppendBinaryOperator(operatorNode, left, right))
        };
    }

    /// <summary>
    /// Places a lower-precedence operator into an existing BinaryContainer. LastOperator holds the most
    /// recently added operator and OperatorParent links each operator to its parent. The loop climbs while the
    /// new operator binds looser than the current one. For "a * b + c", '+' (11) climbs past '*'
    /// (12) and becomes the new root in Root.
    /// </summary>
    internal static SyntaxNode AppendBinaryOperator(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
            throw ParserErrors.FormatTokenInfoError("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        if (right == null)
            throw ParserErrors.FormatTokenInfoError("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);

        // left is the operand parsed just before this operator; marking it handled keeps
        // ParseOperand from rejecting it.
        operatorNode.Left = left;
        left.IsHandled = true;

        SyntaxNode container;
        // If right is a single operand, it is wrapped in a new container with this operator as
        // both root and most recent. The operand's OperatorParent is pointed back at the operator so later
        // climbs can reach it.
        if (right.Kind != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer)
            {
                Root = operatorNode,
                LastOperator = operatorNode
            };

            operatorNode.Container = container;
            operatorNode.Right = right;
            right.OperatorParent = operatorNode;
            return container;
        }

        // right already holds the operators parsed after this one, and the new operator, which
        // came first in the source, is spliced in at its left edge.
        container = right;

        operatorNode.Container = container;
        var current = container.LastOperator;
        container.LastOperator = operatorNode;

        // With the strict <, equal precedence stops at the current operator, so "a - b - c" puts
        // the first '-' under the second and gives (a - b) - c.
        while (current != null && operatorNode.Precedence < current.Precedence)
            current = current.OperatorParent;

        if (current == null)
        {
            // Reaching null means the new operator binds looser than everything to its right, so
            // it becomes the root with the old root as its right operand: for "a + b * c", '+'
            // climbs past '*' and becomes the root over a and b * c.
            operatorNode.Right = container.Root;
            container.Root = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
        }
        else
        {
            // Otherwise it takes the left operand of the operator it stopped at and becomes that
            // operator's new left child: for "a * b + c", '*' stops at '+', takes b, and gives (a
            // * b) + c.
            operatorNode.OperatorParent = current;
            operatorNode.Right = current.Left;
            current.Left = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
        }

        return container;
    }

    /// <summary>
    /// Unlike ParseBinaryExpression, the right side is parsed right away as a whole operand and
    /// joined through CombineBinary.
    /// </summary>
    internal static SyntaxNode ParseInfixExpression(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, int precedence)
    {
        var operatorNode = new SyntaxNode(parser.CurrentToken);
        operatorNode.Precedence = precedence;
        parser.MoveNext();

        var right = ParseOperand(parser, rules, false, null);
        return CombineBinary(operatorNode, left, right);
    }

    /// <summary>
    /// Same splice as AppendBinaryOperator, with different climbing rules. A strictly higher
    /// precedence attaches directly under the most recent operator. Equal or lower precedence
    /// climbs with &lt;=, past every operator that binds at least as tightly. This is what makes
    /// same-level chains such as assignment or lambda group to the right.
    /// </summary>
    internal static SyntaxNode CombineBinary(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
            throw ParserErrors.FormatTokenInfoError("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);
        if (right == null)
            throw ParserErrors.FormatTokenInfoError("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.Token);

        operatorNode.Left = left;
        left.IsHandled = true;

        SyntaxNode container;
        if (right.Kind != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer)
            {
                Root = operatorNode,
                LastOperator = operatorNode
            };

            operatorNode.Container = container;
            operatorNode.Right = right;
            return container;
        }

        container = right;

        operatorNode.Container = container;
        var current = container.LastOperator;
        container.LastOperator = operatorNode;

        // A tighter new operator goes under the most recent one at once: with UseCaretForExponent,
        // "a ^ b + c" parses "b + c" first, then '^' (13) takes b from '+' (11), giving (a ^ b) +
        // c.
        if (operatorNode.Precedence > current.Precedence)
        {
            operatorNode.OperatorParent = current;
            operatorNode.Right = current.Left;
            current.Left = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
            return container;
        }

        // The new node hangs under the first operator that binds looser. Reaching null means it
        // becomes the new root.
        while (current != null && operatorNode.Precedence <= current.Precedence)
            current = current.OperatorParent;

        if (current == null)
        {
            // For "a = b = c" the outer '=' climbs past the inner one and becomes the root, giving
            // a = (b = c).
            operatorNode.Right = container.Root;
            container.Root = operatorNode;
        }
        else
        {
            operatorNode.OperatorParent = current;
            operatorNode.Right = current.Left;
            current.Left = operatorNode;
            operatorNode.Right.OperatorParent = operatorNode;
        }

        return container;
    }

    /// <summary>
    /// Switch sections are groups of consecutive case or default labels sharing one body. A body
    /// stops at the next 'case' or at 'default:'. 'default' alone, as in "default(T)", does not end
    /// it. Only one default is allowed. Its body goes in Right, and other sections go in Nodes with the
    /// labels as children and the body in Body.
    /// </summary>
    internal static SyntaxNode ParseSwitchStatement(SyntaxParser parser, SyntaxFixupRules rules)
    {
        // labelRules ends each case value at its ':'.
        var labelRules = SyntaxFixupRules.ForKinds(new[] { SyntaxKind.ColonToken });
        var sectionRules = SyntaxFixupRules.ForPredicate(new Func<SyntaxParser, bool>(p =>
            p.IsCurrentToken(SyntaxKind.CaseKeyword) || (p.IsCurrentToken(SyntaxKind.DefaultKeyword) && p.IsNextToken(SyntaxKind.ColonToken))));

        // The switched value is read from parentheses into Arguments, and Nodes then collects the
        // case sections.
        var node = ParseKeywordWithParens(parser, rules);
        node.Nodes = new List<SyntaxNode>();
        parser.ConsumeToken(SyntaxKind.OpenBraceToken, false);

        var hasDefault = false;
        while (true)
        {
            var labels = new List<SyntaxNode>();
            var isDefault = false;

            // Consecutive labels are collected together, so "case 1: case 2: body" becomes one
            // section with two labels.
            while (true)
            {
                if (parser.IsCurrentToken(SyntaxKind.CaseKeyword))
                {
                    var label = ParseKeywordValue(parser, labelRules);
                    parser.RequireToken(SyntaxKind.ColonToken, () => ParserErrors.FormatTokenInfoError("Missing colon operator ':' for switch case expression at position {1} near \"{2}\".", parser.CurrentToken));
                    labels.Add(label);
                }
                else
                {
                    if (parser.IsCurrentToken(SyntaxKind.DefaultKeyword) == false)
                        break;

                    // A second default anywhere in the switch throws, even one in a later section.
                    if (hasDefault)
                        throw ParserErrors.FormatTokenInfoError("Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".", parser.CurrentToken);

                    isDefault = true;
                    hasDefault = true;

                    var label = ConsumeNode(parser);
                    parser.ConsumeToken(SyntaxKind.ColonToken, false);
                    labels.Add(label);
                }
            }

            // When there is no label at the current token, normally at the closing '}', the
            // section loop ends.
            if (labels.Count <= 0)
                break;

            var body = new SyntaxNode(SyntaxKind.ExpressionContainer, ParseExpressionList(parser, sectionRules));

            // A section whose labels include default is stored only in Right, and any case labels
            // sharing it are not kept.
            if (isDefault)
                node.Right = body;
            else
                node.Nodes.Add(new SyntaxNode(SyntaxKind.ExpressionContainer, labels) { Body = body });
        }

        parser.ConsumeToken(SyntaxKind.CloseBraceToken, false);
        ExpectSemicolon(parser, node);
        return node;
    }

    /// <summary>
    /// Reads a keyword with no parentheses followed by its body, as for try, finally, else and do.
    /// </summary>
    internal static SyntaxNode ParseKeywordStatement(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        ParseBlockBody(parser, rules, node);
        return node;
    }

    /// <summary>
    /// A '{' gives a body of every statement up to the matching '}'; otherwise the body is the
    /// single statement that follows, parsed at statement level.
    /// </summary>
    internal static void ParseBlockBody(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        // supports braces as body
        if (parser.IsCurrentToken(SyntaxKind.OpenBraceToken))
        {
            parser.ConsumeToken(SyntaxKind.OpenBraceToken, false);

            // Outer rules reach the statements in the block only for a 'new' initializer; every
            // other block parses with no rules, so a caller's rules do not apply inside braces.
            var blockRules = rules != null && rules.IsInitializer && node.Kind == SyntaxKind.NewKeyword ? rules : null;
            node.Body = new SyntaxNode(SyntaxKind.BodyContainer, ParseExpressionList(parser, blockRules));

            parser.ConsumeToken(SyntaxKind.CloseBraceToken, true);
            return;
        }

        node.Body = new SyntaxNode(SyntaxKind.BodyContainer, new List<SyntaxNode> { ParseOperand(parser, rules, true, null) });
    }

    /// <summary>
    /// Reads a keyword and the one operand that follows into Body, as for return, throw, await and
    /// case labels.
    /// </summary>
    internal static SyntaxNode ParseKeywordValue(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        node.Body = ParseOperand(parser, rules, false, null);
        return node;
    }

    /// <summary>
    /// typeof must be followed by '('. The type is parsed with a ')' rule and stored as the only
    /// entry of Arguments; without '(' the method throws.
    /// </summary>
    internal static SyntaxNode ParseTypeOf(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();

        if (parser.IsCurrentToken(SyntaxKind.OpenParenToken))
        {
            parser.ConsumeToken(SyntaxKind.OpenParenToken, false);

            var typeRules = SyntaxFixupRules.ForKinds(new[] { SyntaxKind.CloseParenToken });
            node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode> { ParseOperand(parser, typeRules, false, null) });

            parser.ConsumeToken(SyntaxKind.CloseParenToken, false);
            return node;
        }

        throw new Exception("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}");
    }

    /// <summary>
    /// Reads a keyword and a parenthesised list into Arguments; with no '(' the list is empty.
    /// </summary>
    internal static SyntaxNode ParseKeywordWithParens(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        ParseArgumentList(parser, rules, node);
        return node;
    }

    /// <summary>
    /// Arguments is always set. The list is parsed with no rules, so the caller's rules do not
    /// apply inside, and comma-separated arguments arrive as a single CommaContainer entry.
    /// </summary>
    internal static void ParseArgumentList(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        if (parser.IsCurrentToken(SyntaxKind.OpenParenToken) == false)
        {
            node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
            return;
        }

        parser.ConsumeToken(SyntaxKind.OpenParenToken, false);
        node.Arguments = new SyntaxNode(SyntaxKind.GroupContainer, ParseExpressionList(parser, null));
        parser.ConsumeToken(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// The list is parsed with a '&gt;' rule and IsGenericArgumentList, which keeps ".&lt;" inside
    /// it from being read as a generic call. "&lt;int, string&gt;" yields one CommaContainer whose
    /// items become the arguments, and "&lt;int&gt;" yields one item that is wrapped; both give a
    /// GroupParameterContainer.
    /// </summary>
    internal static void ParseGenericArguments(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.LessThanToken, false);

        var argumentRules = SyntaxFixupRules.ForKinds(new[] { SyntaxKind.GreaterThanToken });
        argumentRules.IsGenericArgumentList = true;

        var list = ParseExpressionList(parser, argumentRules);
        // Two or more top-level entries are rejected.
        if (list.Count > 1)
            throw ParserErrors.FormatTokenInfoError("Unsupported parameter list at position {1} near \"{2}\".", node.Token);

        node.Arguments = list.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>())
            : list[0].Nodes != null
                ? new SyntaxNode(SyntaxKind.GroupParameterContainer, list[0].Nodes)
                : new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { list[0] });

        parser.ConsumeToken(SyntaxKind.GreaterThanToken, true);
    }

    /// <summary>
    /// Unpacks "[...]" the same way into a GroupArrayContainer, with no rules: "[1, 2]" yields the
    /// two items and "[]" an empty container.
    /// </summary>
    internal static void ParseBracketArguments(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.OpenBracketToken, false);

        var list = ParseExpressionList(parser, null);
        if (list.Count > 1)
            throw ParserErrors.FormatTokenInfoError("Unsupported parameter list at position {1} near \"{2}\".", node.Token);

        node.Arguments = list.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode>())
            : list[0].Nodes != null
                ? new SyntaxNode(SyntaxKind.GroupArrayContainer, list[0].Nodes)
                : new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode> { list[0] });

        parser.ConsumeToken(SyntaxKind.CloseBracketToken, true);
    }

    /// <summary>
    /// Call arguments are unpacked the same way into a GroupParameterContainer.
    /// </summary>
    internal static void ParseCallArguments(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.OpenParenToken, false);

        // Call-argument rules let "name: value" parse as a named argument instead of a label.
        var list = ParseExpressionList(parser, new SyntaxFixupRules { IsCallArgumentList = true });
        if (list.Count > 1)
            throw ParserErrors.FormatTokenInfoError("Unsupported parameter list at position {1} near \"{2}\".", node.Token);

        node.Arguments = list.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>())
            : list[0].Nodes != null
                ? new SyntaxNode(SyntaxKind.GroupParameterContainer, list[0].Nodes)
                : new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { list[0] });

        parser.ConsumeToken(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// Header, then body: "while (c) stmt" puts c in Arguments and stmt in Body.
    /// </summary>
    internal static SyntaxNode ParseKeywordWithBlock(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = ParseKeywordWithParens(parser, rules);
        ParseBlockBody(parser, rules, node);
        return node;
    }

    /// <summary>
    /// Reads a type or member path: a name, then each ".name" part through the member access case,
    /// then optional generic arguments.
    /// </summary>
    internal static SyntaxNode ParseAccessSuffix(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = ConsumeNode(parser);

        if (parser.CurrentToken.Kind == SyntaxKind.QuestionToken)
        {
            parser.MoveNext();
            node.IsNullable = true;
        }

        while (parser.IsCurrentToken(SyntaxKind.DotToken))
        {
            parser.CurrentToken.Kind = SyntaxKind.SimpleMemberAccessExpression;
            node = ParseExpressionNode(parser, rules, node, false);

            if (parser.CurrentToken.Kind == SyntaxKind.QuestionToken)
            {
                parser.MoveNext();
                node.IsNullable = true;
            }
        }

        // A '<' after the path is always taken as generic arguments here, without the lookahead
        // used elsewhere.
        if (parser.IsCurrentToken(SyntaxKind.LessThanToken))
        {
            parser.CurrentToken.Kind = SyntaxKind.GenericTypeExpression;
            node = ParseExpressionNode(parser, rules, node, false);
        }

        // A '?' after the type name or any dotted part marks it nullable through IsNullable.
        return node;
    }

    /// <summary>
    /// Reads a jump keyword such as break or continue as a leaf node followed by ';'.
    /// </summary>
    internal static SyntaxNode ParseJumpStatement(SyntaxParser parser)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        return ExpectSemicolon(parser, node);
    }

    internal static SyntaxNode ExpectSemicolon(SyntaxParser parser, SyntaxNode node)
    {
        parser.ConsumeToken(SyntaxKind.SemicolonToken, false);
        // IsTerminated is what makes ParseOperand stop after this node.
        node.IsTerminated = true;
        return node;
    }

    /// <summary>
    /// Ends a construct without consuming any token, and unlike ExpectSemicolon it also marks the
    /// node handled.
    /// </summary>
    internal static SyntaxNode MarkStatementEnd(SyntaxParser parser, SyntaxNode node)
    {
        node.IsHandled = true;
        node.IsTerminated = true;
        return node;
    }

    /// <summary>
    /// At statement level a ';' closes the left operand. With no left operand, as in an empty
    /// statement ";", the ';' itself becomes the node.
    /// </summary>
    internal static SyntaxNode ParseEmptyStatement(SyntaxParser parser, SyntaxNode parent)
    {
        if (parent != null)
            parent.IsHandled = true;
        else
            parent = new SyntaxNode(parser.CurrentToken);

        parser.MoveNext();
        parent.IsTerminated = true;
        return parent;
    }

    /// <summary>
    /// Null ends the current operand in ParseOperand and consumes nothing, so the token belongs to
    /// the enclosing construct.
    /// </summary>
    internal static SyntaxNode NoNode(SyntaxParser parser)
    {
        return null;
    }

    /// <summary>
    /// Parses statement-level operands until one comes back null, normally at a closer or at the
    /// end of input, and returns them in order. Terminated operands become separate entries, so "a;
    /// b;" gives two.
    /// </summary>
    internal static List<SyntaxNode> ParseExpressionList(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var list = new List<SyntaxNode>();

        SyntaxNode node;
        do
        {
            node = ParseOperand(parser, rules, true, null);
            if (node != null)
                list.Add(node);
        } while (node != null);

        // Two numbers joined only by a comma in a terminated list, as in "1, 2;" or "1, 2" at the
        // end of input, are rejected at the second number; inside "f(1, 2)" the list is not
        // terminated and passes.
        if (list.Any(n => n.Kind == SyntaxKind.CommaContainer && n.IsTerminated && n.HasAdjacentNumbers))
        {
            var token = list.First(n => n.Kind == SyntaxKind.CommaContainer && n.IsTerminated && n.HasAdjacentNumbers).AdjacentNumberToken;
            throw ParserErrors.FormatTokenError("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}", ",", token);
        }

        return list;
    }

    /// <summary>
    /// Builds one operand by feeding the node built so far back into ParseExpressionNode until the
    /// operand ends. left seeds that loop and is null for a fresh operand.
    /// </summary>
    internal static SyntaxNode ParseOperand(SyntaxParser parser, SyntaxFixupRules rules, bool allowStatement, SyntaxNode left = null)
    {
        var node = left;
        SyntaxNode previous = null;
        // allow drops to false while a binary operator waits for its right side, so a ',' or ';'
        // there ends the operand and does not attach to the right operand alone.
        var allow = allowStatement;
        var pending = new List<SyntaxNode>();

        while (true)
        {
            var awaitingOperand = false;

            previous = node;
            node = ParseExpressionNode(parser, rules, node, allow);

            if (node != null && node.Kind == SyntaxKind.PendingExpression)
            {
                allow = false;
                pending.Add(node);
                node = null;
                awaitingOperand = true;
            }
            else if (node == null)
            {
                // The step found nothing to add, so the operand so far is the result. At statement
                // level with pending operators, they are resolved here and allow returns to true,
                // so the loop goes on and a following ';' or ',' applies to the whole expression:
                // "a + b;" becomes a + b before the ';' terminates it.
                if (previous != null)
                {
                    node = previous;
                    // Outside statement level, or with nothing pending, the loop ends here and
                    // pending operators are resolved after it.
                    if (pending.Count <= 0 || allowStatement == allow)
                        break;

                    pending.Reverse();
                    foreach (var binary in pending)
                        node = binary.Resolve.Invoke(node);

                    pending.Clear();
                    allow = true;
                }
            }
            else if (previous != null && !ReferenceEquals(previous, node) && previous.IsHandled == false)
            {
                // A new node that did not take in the previous one means two expressions stand
                // side by side, as in "1 2", which is rejected.
                throw ParserErrors.FormatTokenInfoError("Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".", previous.Token);
            }

            // Ends on a finished statement (IsTerminated), on null, or when HasMoreTokens reports no more input. The
            // one exception is a pending operator that still needs its operand.
            if (awaitingOperand == false && (node == null || node.IsTerminated || parser.HasMoreTokens == false))
                break;
        }

        // At the end of input an operand at statement level counts as finished even without ';'.
        if (parser.HasMoreTokens == false && allowStatement && node != null && node.IsTerminated == false)
            node.IsTerminated = true;

        if (pending.Count > 0)
        {
            // Operators still waiting are resolved last first, so each receives the container
            // built from everything after it: for "a + b * c", '*' joins b and c, then '+' joins a
            // with that container.
            pending.Reverse();
            foreach (var binary in pending)
                node = binary.Resolve.Invoke(node);
        }

        return node;
    }

    /// <summary>
    /// Makes a leaf node from the current token and steps past it.
    /// </summary>
    internal static SyntaxNode ConsumeNode(SyntaxParser parser)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        return node;
    }

    /// <summary>
    /// Works like ConsumeNode, but a given parent becomes the new node's Left and is marked
    /// handled.
    /// </summary>
    internal static SyntaxNode ParseTokenWithParent(SyntaxParser parser, SyntaxNode parent)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();

        if (parent != null)
        {
            node.Left = parent;
            parent.IsHandled = true;
        }

        return node;
    }

    /// <summary>
    /// The operator token is consumed and passed to AttachUnaryOperand as a new suffix of parent.
    /// </summary>
    internal static SyntaxNode ParsePostfixOperator(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode parent)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();
        return AttachUnaryOperand(parent, node);
    }

    /// <summary>
    /// Postfix operators pile onto a single UnaryContainer. The operand is in Body and the suffixes
    /// in Right are applied in order. "a.b[0]++" stays one container with three suffixes.
    /// </summary>
    internal static SyntaxNode AttachUnaryOperand(SyntaxNode parent, SyntaxNode node)
    {
        if (parent == null)
            throw ParserErrors.FormatTokenInfoError("Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", node.Token);

        SyntaxNode container;
        if (parent.Kind == SyntaxKind.UnaryContainer)
        {
            container = parent;
            if (container.Right == null)
                container.Right = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());

            container.Right.Nodes.Add(node);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer)
            {
                Body = parent,
                Right = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { node })
            };
        }

        // Container links the suffix back to its unary container, and marking parent handled lets
        // ParseOperand accept the container in its place.
        node.Container = container;
        parent.IsHandled = true;

        return container;
    }

    /// <summary>
    /// The operand is a single ParseExpressionNode step with no left operand, so "-a + b" negates
    /// only a, and the '+' is then applied to the unary container.
    /// </summary>
    internal static SyntaxNode ParsePrefixOperator(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left)
    {
        var node = new SyntaxNode(parser.CurrentToken);
        parser.MoveNext();

        var right = ParseExpressionNode(parser, rules, null, false);
        return BuildPreUnary(left, node, right);
    }

    /// <summary>
    /// node is the parenthesised type already marked CastExpression, and the value after it is one
    /// step, as with a prefix operator.
    /// </summary>
    internal static SyntaxNode ParseCast(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, SyntaxNode node)
    {
        var right = ParseExpressionNode(parser, rules, null, false);
        return BuildPreUnary(left, node, right);
    }

    /// <summary>
    /// Prefix operators pile onto the operand's container in Left. A prefix cannot follow an
    /// expression, so any left operand is rejected.
    /// </summary>
    internal static SyntaxNode BuildPreUnary(SyntaxNode left, SyntaxNode node, SyntaxNode operand)
    {
        if (left != null)
            throw ParserErrors.FormatTokenInfoError("Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".", left.Token);

        if (operand == null)
            throw ParserErrors.FormatTokenInfoError("Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", node.Token);

        SyntaxNode container;
        // Stacked prefixes share one container, innermost first: "-!x" parses "!x" first and then
        // appends '-', leaving Left = [!, -].
        if (operand.Kind == SyntaxKind.UnaryContainer)
        {
            container = operand;
            if (container.Left == null)
                container.Left = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());

            container.Left.Nodes.Add(node);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer)
            {
                Body = operand,
                Left = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { node })
            };
            node.Container = container;
            node.IsHandled = true;
        }

        return container;
    }

    /// <summary>
    /// Returns SyntaxNode only so the call can stand in an assignment; it always throws and reports
    /// the keyword's text.
    /// </summary>
    internal static SyntaxNode ThrowUnsupportedKeyword(SyntaxParser parser)
    {
        throw ParserErrors.FormatTokenTextError("Unsupported keyword \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken, parser.CurrentToken.Value);
    }

    /// <summary>
    /// Always throws; it is reached for '#', '::' and '-&gt;'.
    /// </summary>
    internal static SyntaxNode ThrowUnsupportedOperator(SyntaxParser parser)
    {
        throw ParserErrors.FormatTokenInfoError("Unsupported operator \"{0}\" at position {1} near \"{2}\".", parser.CurrentToken);
    }
}
