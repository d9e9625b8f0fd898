using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

internal static class ExpressionParser
{
    /// <summary>
    /// Descends through nested single-child GroupContainers, so "((x))" gives the innermost group's
    /// content. The result can be null when the group has no bkw.
    /// </summary>
    internal static SyntaxNode UnwrapGroup(SyntaxNode group)
    {
        var node = group.bkw;

        while (node != null && node.bks != null && node.bks.Count == 1 && node.bks[0].bkz == SyntaxKind.GroupContainer)
            node = node.bks[0];

        return node;
    }

    /// <summary>
    /// Scans from index start, which is assumed to sit just after an opening '&lt;' (depth begins
    /// at 1). It returns true only if the brackets balance using type-like tokens and the closing
    /// '&gt;' is immediately followed by '('. This separates "x.M&lt;int&gt;(" from a comparison.
    /// Reaching the end of the tokens or any other kind of token gives false.
    /// </summary>
    internal static bool LooksLikeTypeArguments(SyntaxParser parser, int start = 0)
    {
        var index = start;
        var depth = 1;
        var result = true;

        while (result)
        {
            var token = parser.boy(index);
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
                if (depth == 0)
                {
                    index++;
                    token = parser.boy(index);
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
    /// Same balanced scan as LooksLikeTypeArguments, without requiring a following '('. It is used
    /// where a generic type, not only a generic call, may appear.
    /// </summary>
    internal static bool HasTypeArgumentsAhead(SyntaxParser parser, int start = 0)
    {
        var result = true;
        var index = start;
        var depth = 1;

        while (result)
        {
            var token = parser.boy(index);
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
    /// Classifies a '?' that is not '?.' or '?['. true means a nullable type suffix, false means a
    /// ternary, and null means undecided, which is resolved later by a trial parse. A closer or end
    /// of input right after '?' can only be a type suffix, as in "int?)". So can a token followed
    /// by '=', ',', ';' or ')', as in "int? x = ...".
    /// </summary>
    internal static bool? ResolveConditionalToken(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left)
    {
        var token = parser.box();

        if (token == null
            || token.Kind == SyntaxKind.CloseParenToken
            || token.Kind == SyntaxKind.GreaterThanToken
            || token.Kind == SyntaxKind.SemicolonToken
            || token.Kind == SyntaxKind.CloseBracketToken
            || token.Kind == SyntaxKind.QuestionToken)
            return true;

        var opensGroup = token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenParenToken;

        token = parser.boy(1);
        if (token == null || token.Kind == SyntaxKind.CloseParenToken || token.Kind == SyntaxKind.EqualsToken || token.Kind == SyntaxKind.CommaToken || token.Kind == SyntaxKind.SemicolonToken)
            return true;

        // Without a colon further on, there is no ternary to complete, so the '?' is taken as a
        // type suffix.
        if (parser.boz(SyntaxKind.ColonToken) == false)
            return true;

        // A '(' or '{' right after '?' could start either a ternary branch or something after a
        // nullable type, so the decision is deferred.
        if (opensGroup)
            return null;

        return false;
    }

    internal static SyntaxNode ParseExpressionNode(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, bool allowStatement)
    {
        // Null bvb means the tokens have run out. Returning null ends the enclosing operand.
        if (parser.bvb == null)
            return null;

        // Custom events.
        if (rules != null && rules.Handlers != null)
        {
            var callback = new ParserCallback<SyntaxParser, SyntaxNode> { zs = parser };
            rules.Handlers.Invoke(callback);

            if (callback.zt)
                return callback.zu;
        }

        SyntaxNode node;
        SyntaxNode member;
        TokenInfo next;
        string alias;

        switch (parser.bvb.Kind)
        {
            case SyntaxKind.Literal:
                // Names found in AliasKeywords act as calls. After an expression they become a
                // method call on it. Standalone they become a variable or static call. Arguments
                // may be given in parentheses, omitted at end of input, or written bare and comma
                // separated.
                if (parser.buz.AliasKeywords.Count > 0 && parser.buz.AliasKeywords.TryGetValue(parser.bvb.Value, out alias))
                {
                    next = parser.box();

                    if (left != null)
                    {
                        // method
                        node = ParsePostfixOperator(parser, rules, left);
                        member = node.bld.bks.Last();
                        member.blf.Value = alias;
                        member.bkz = SyntaxKind.MethodAccessExpression;

                        if (next == null)
                        {
                            member.bkw = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                            break;
                        }

                        if (next.Kind == SyntaxKind.OpenParenToken)
                        {
                            ParseArgumentList(parser, rules, member);
                            break;
                        }

                        var memberArguments = new List<SyntaxNode>();
                        member.bkw = new SyntaxNode(SyntaxKind.GroupContainer, memberArguments);
                        memberArguments.Add(ConsumeNode(parser));
                        while (parser.bor(SyntaxKind.CommaToken))
                        {
                            parser.bon();
                            memberArguments.Add(ConsumeNode(parser));
                        }

                        break;
                    }

                    // variable or static member
                    node = ParseTokenWithParent(parser, left);
                    node.bkz = SyntaxKind.MethodVariableOrStaticMemberAccessExpression;
                    node.blf.Value = alias;

                    if (next == null)
                    {
                        node.bkw = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
                        break;
                    }

                    if (next.Kind == SyntaxKind.OpenParenToken)
                    {
                        ParseArgumentList(parser, rules, node);
                        break;
                    }

                    var arguments = new List<SyntaxNode>();
                    node.bkw = new SyntaxNode(SyntaxKind.GroupContainer, arguments);
                    arguments.Add(ConsumeNode(parser));
                    while (parser.bor(SyntaxKind.CommaToken))
                    {
                        parser.bon();
                        arguments.Add(ConsumeNode(parser));
                    }

                    break;
                }

                node = ParseTokenWithParent(parser, left);
                break;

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

            case SyntaxKind.AsKeyword:
                node = ParseBinaryExpression(parser, rules, left, 9);
                break;

            case SyntaxKind.AwaitKeyword:
                node = ParseKeywordValue(parser, rules);
                break;

            // "break all" and "break outer" turn the keyword into its special kind. The following
            // word is skipped and the token is dispatched again.
            case SyntaxKind.BreakKeyword:
                next = parser.box();
                if (next != null && next.Kind == SyntaxKind.Literal && next.Value == "all")
                {
                    parser.bou();
                    parser.bvb.Kind = SyntaxKind.BreakAllKeyword;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                    break;
                }

                if (next != null && next.Kind == SyntaxKind.Literal && next.Value == "outer")
                {
                    parser.bou();
                    parser.bvb.Kind = SyntaxKind.BreakOuterKeyword;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                    break;
                }

                node = ParseJumpStatement(parser);
                break;

            case SyntaxKind.CatchKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                break;

            case SyntaxKind.CheckedKeyword:
                if (parser.boq(SyntaxKind.OpenParenToken))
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

            case SyntaxKind.ConstKeyword:
                node = ConsumeNode(parser);
                node.bld = ParseOperand(parser, rules, false, null);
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

            case SyntaxKind.DoKeyword:
                node = ParseKeywordStatement(parser, rules);
                parser.bop(SyntaxKind.WhileKeyword, () => ParserErrorMessages.ErrorAtTokenQuoted("Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".", parser.bvb));
                ParseArgumentList(parser, rules, node);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.ElseKeyword:
                node = ParseKeywordStatement(parser, rules);
                break;

            case SyntaxKind.FinallyKeyword:
                node = ParseKeywordStatement(parser, rules);
                break;

            case SyntaxKind.ForKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.ForEachKeyword:
                node = ParseKeywordWithBlock(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.GotoKeyword:
                node = ConsumeNode(parser);
                node.bld = ParseExpressionNode(parser, rules, null, false);
                ExpectSemicolon(parser, node);
                break;

            // An 'else' right after an if body is stored in bld. "else if" skips the 'if', so the
            // nested if is parsed as the else branch.
            case SyntaxKind.IfKeyword:
                node = ParseKeywordWithBlock(parser, rules);

                if (parser.bor(SyntaxKind.ElseKeyword))
                {
                    // if else or just else
                    if (parser.boq(SyntaxKind.IfKeyword))
                        parser.bou();

                    node.bld = ParseExpressionNode(parser, rules, null, false);
                }

                // An if needs no semicolon. It ends a statement only where statements are allowed.
                node.bky = allowStatement;
                break;

            case SyntaxKind.InKeyword:
                node = ParseInfixExpression(parser, rules, left, 2);
                break;

            // "is not" is merged into one IsNotKeyword token before building the binary node.
            case SyntaxKind.IsKeyword:
                next = parser.box();
                if (next != null && next.Kind == SyntaxKind.NotKeyword)
                {
                    parser.bon();
                    parser.bvb.Kind = SyntaxKind.IsNotKeyword;
                }

                node = ParseBinaryExpression(parser, rules, left, 9);
                break;

            case SyntaxKind.NameofKeyword:
                node = ParseKeywordWithParens(parser, rules);
                break;

            case SyntaxKind.NewKeyword:
            {
                node = ConsumeNode(parser);

                // The type after 'new' stops at '(', '[' or '{', or at a '.' that is followed by
                // one of those or by '<'. Otherwise the type parser would consume the constructor
                // arguments or initializer.
                var typeRules = SyntaxFixupRules.ForPredicate(new Func<SyntaxParser, bool>(p =>
                    p.bor(SyntaxKind.OpenParenToken)
                    || p.bor(SyntaxKind.OpenBracketToken)
                    || p.bor(SyntaxKind.OpenBraceToken)
                    || (p.bor(SyntaxKind.DotToken)
                        && parser.boy(1) != null
                        && (parser.boy(1).Kind == SyntaxKind.OpenParenToken
                            || parser.boy(1).Kind == SyntaxKind.OpenBraceToken
                            || parser.boy(1).Kind == SyntaxKind.OpenBracketToken
                            || parser.boy(1).Kind == SyntaxKind.LessThanToken))));

                node.bld = ParseOperand(parser, typeRules, false, null);

                // "new X.(...)"-style member access right after the type is parsed as a member
                // access on the type node.
                if (parser.bor(SyntaxKind.DotToken)
                    && parser.boy(1) != null
                    && (parser.boy(1).Kind == SyntaxKind.OpenParenToken || parser.boy(1).Kind == SyntaxKind.OpenBracketToken || parser.boy(1).Kind == SyntaxKind.OpenBraceToken))
                {
                    parser.bvb.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    node.bld = ParseExpressionNode(parser, rules, node.bld, false);
                }
                else if (parser.bor(SyntaxKind.DotToken) && parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.LessThanToken)
                {
                    parser.bvb.Kind = SyntaxKind.SimpleMemberAccessExpression;
                    node.bld = ParseExpressionNode(parser, rules, node.bld, false);

                    // For ".<" the member just added is converted into a generic method access.
                    // Its generic argument list becomes its children.
                    member = node.bld.bld.bks.Last();
                    member.bkz = SyntaxKind.MethodGenericAccessExpression;
                    ParseGenericArguments(parser, rules, member);
                    member.bks = member.bkw.bks;
                }

                if (parser.bor(SyntaxKind.OpenParenToken))
                    ParseArgumentList(parser, rules, node);
                else if (parser.bor(SyntaxKind.OpenBracketToken))
                    ParseBracketArguments(parser, rules, node);

                if (parser.bor(SyntaxKind.OpenBraceToken))
                {
                    var initializerRules = new SyntaxFixupRules();
                    initializerRules.IsTerminal = true;

                    ParseBlockBody(parser, initializerRules, node);
                }

                // Initializer cleanup after "new T { ... }". A leading "{...}" item followed by a
                // comma list whose first slot is null is folded into that list. A trailing null
                // from a final comma, as in "{ 1, 2, }", is dropped.
                if (node.bkt != null && node.bkt.bkz == SyntaxKind.BodyContainer && node.bkt.bks != null)
                {
                    var items = node.bkt.bks;

                    if (items.Count == 2 && items[0].bkz == SyntaxKind.BodyExpression && items[1].bkz == SyntaxKind.CommaContainer)
                    {
                        if (items[1].bks != null && items[1].bks.Count > 0 && items[1].bks[0] == null)
                        {
                            var first = items[0];
                            items.Remove(first);
                            items[0].bks.RemoveAt(0);
                            items[0].bks.Insert(0, first);
                        }
                    }

                    if (items.Count == 1 && items[0].bkz == SyntaxKind.CommaContainer)
                    {
                        if (items[0].bks != null && items[0].bks.Count > 0 && items[0].bks.Last() == null)
                            items[0].bks.RemoveAt(items[0].bks.Count - 1);
                    }
                }

                break;
            }

            case SyntaxKind.OutKeyword:
                node = ConsumeNode(parser);
                node.bld = ParseOperand(parser, rules, false, null);
                break;

            // Member declarations: modifiers are skipped one by one until a non-modifier. That
            // last node is kept as bla, and the token after it is used as the name in bld.
            case SyntaxKind.PublicKeyword:
            case SyntaxKind.AddMethodKeyword:
            {
                parser.bon();
                var modifier = ParseAccessSuffix(parser, rules);

                while (modifier.bkz == SyntaxKind.PublicKeyword || modifier.bkz == SyntaxKind.StaticKeyword || modifier.bkz == SyntaxKind.VirtualKeyword || modifier.bkz == SyntaxKind.OverrideKeyword || modifier.bkz == SyntaxKind.AsyncKeyword || modifier.bkz == SyntaxKind.PrivateKeyword || modifier.bkz == SyntaxKind.InternalKeyword || modifier.bkz == SyntaxKind.ProtectedKeyword)
                {
                    modifier = ParseAccessSuffix(parser, rules);
                }

                var nameToken = parser.bvb;
                node = ParseKeywordWithBlock(parser, rules);

                node.bla = modifier;
                node.bld = new SyntaxNode(nameToken);
                node.bkz = SyntaxKind.AddMethodKeyword;

                MarkStatementEnd(parser, node);
                break;
            }

            case SyntaxKind.RefKeyword:
                node = ConsumeNode(parser);
                node.bld = ParseOperand(parser, rules, false, null);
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

            case SyntaxKind.ThisKeyword:
                parser.bon();
                node = new SyntaxNode(SyntaxKind.ThisKeyword);
                node.bkt = ParseOperand(parser, rules, false, null);
                break;

            case SyntaxKind.ThrowKeyword:
                node = ParseKeywordValue(parser, rules);
                ExpectSemicolon(parser, node);
                break;

            // Any number of catch clauses are collected into bks, and an optional finally goes
            // into bld.
            case SyntaxKind.TryKeyword:
                node = ParseKeywordStatement(parser, rules);
                node.bks = new List<SyntaxNode>();

                while (parser.bor(SyntaxKind.CatchKeyword))
                {
                    node.bks.Add(ParseExpressionNode(parser, rules, null, false));
                }

                if (parser.bor(SyntaxKind.FinallyKeyword))
                    node.bld = ParseExpressionNode(parser, rules, null, false);

                ExpectSemicolon(parser, node);
                break;

            case SyntaxKind.DefinedKeyword:
                node = ParseKeywordWithParens(parser, rules);
                break;

            case SyntaxKind.TypeOfKeyword:
                node = ParseTypeOf(parser, rules);
                break;

            case SyntaxKind.UncheckedKeyword:
                if (parser.boq(SyntaxKind.OpenParenToken))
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

            // These C# keywords are recognised but rejected as unsupported.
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

            case SyntaxKind.CloseParenToken:
            case SyntaxKind.CloseBraceToken:
            case SyntaxKind.CloseBracketToken:
                node = NoNode(parser);
                break;

            case SyntaxKind.ColonToken:
                // In strict mode, used for call arguments, ':' is a named-argument separator at
                // precedence 2. Otherwise it closes a label and ends the statement.
                if (rules != null && rules.IsStrict)
                {
                    node = ParseInfixExpression(parser, null, left, 2);
                    break;
                }

                node = ParseTokenWithParent(parser, left);
                ExpectSemicolon(parser, node);
                break;

            // Outside statement context a comma ends the current item, and lists are split by the
            // caller. In statement context, items are gathered into one CommaContainer with left
            // as the first item.
            case SyntaxKind.CommaToken:
                if (allowStatement == false)
                {
                    node = NoNode(parser);
                }
                else
                {
                    node = new SyntaxNode(SyntaxKind.CommaContainer, new List<SyntaxNode> { left });
                    if (left != null)
                        left.bkx = true;

                    var afterNumber = false;

                    while (parser.bor(SyntaxKind.CommaToken))
                    {
                        // Records whether a number token is directly followed by comma and then
                        // another number. blk and bll keep the first such token so
                        // ParseExpressionList can report it.
                        if (node.blk == false && parser.bva > 0)
                        {
                            var previous = parser.boy(-2);
                            afterNumber = previous != null && previous.Kind == SyntaxKind.Number;
                        }

                        parser.bou();

                        if (node.blk == false && afterNumber && parser.bvb != null && parser.bvb.Kind == SyntaxKind.Number)
                        {
                            node.blk = true;
                            node.bll = parser.bvb;
                        }

                        var item = ParseOperand(parser, rules, false, null);
                        node.bks.Add(item);
                    }
                }
                break;

            case SyntaxKind.DotToken:
            {
                var dotToken = parser.bvb;

                if (parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.OpenParenToken)
                    dotToken.Kind = SyntaxKind.MethodAccessExpression;
                else if (parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.LessThanToken && LooksLikeTypeArguments(parser, 2))
                    dotToken.Kind = SyntaxKind.MethodGenericAccessExpression;
                else
                    dotToken.Kind = SyntaxKind.SimpleMemberAccessExpression;

                // In lenient mode, used inside generic argument lists, ".<" is never a generic
                // call. It stays a plain member access.
                if (rules != null && rules.IsLenient && parser.bvb.Kind == SyntaxKind.MethodGenericAccessExpression)
                    parser.bvb.Kind = SyntaxKind.SimpleMemberAccessExpression;

                node = ParseExpressionNode(parser, rules, left, false);
                break;
            }

            case SyntaxKind.EqualsToken:
                // With UseEqualsAssignmentAsEqualsOperator, a single '=' compares instead of
                // assigning.
                if (parser.buz.UseEqualsAssignmentAsEqualsOperator)
                {
                    parser.bvb.Kind = SyntaxKind.EqualsExpression;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                }
                else
                {
                    parser.bvb.Kind = SyntaxKind.SimpleAssignmentExpression;
                    node = ParseExpressionNode(parser, rules, left, allowStatement);
                }
                break;

            case SyntaxKind.ExclamationToken:
                parser.bvb.Kind = SyntaxKind.LogicalNotExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            // Two adjacent '>' tokens are merged into one right shift. The tokenizer keeps them
            // apart so that nested generics such as "A<B<C>>" can close.
            case SyntaxKind.GreaterThanToken:
                next = parser.box();
                if (next != null && next.Kind == SyntaxKind.GreaterThanToken)
                {
                    parser.bou();

                    parser.bvb.Value = ">>";
                    parser.bvb.Kind = SyntaxKind.RightShiftExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else
                {
                    parser.bvb.Kind = SyntaxKind.GreaterThanExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;

            case SyntaxKind.LessThanToken:
            {
                // Decides between a generic type argument list and a less-than comparison by
                // scanning ahead for a closing '>' with only type-like tokens in between. The
                // guess can be wrong, so the parse below is attempted and rolled back on failure.
                parser.bvb.Kind = HasTypeArgumentsAhead(parser, 0) ? SyntaxKind.GenericTypeExpression : SyntaxKind.LessThanExpression;

                var kind = parser.bvb.Kind;
                var index = parser.bva;
                // The attempted generic parse may attach nodes to left. This copy restores left
                // before the retry, so the less-than parse starts from the same tree.
                var leftCopy = left != null ? left.CloneWithArguments() : null;

                try
                {
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                catch
                {
                    // Only a failed generic guess is retried, rewinding to the saved index and
                    // reparsing as LessThanExpression. A failure while parsing a real less-than is
                    // rethrown unchanged.
                    if (kind == SyntaxKind.GenericTypeExpression)
                    {
                        if (left != null)
                            left = leftCopy;

                        parser.bov(index);
                        parser.bvb.Kind = SyntaxKind.LessThanExpression;

                        node = ParseExpressionNode(parser, rules, left, false);
                    }
                    else
                        throw;
                }

                break;
            }

            case SyntaxKind.MinusMinusToken:
                parser.bvb.Kind = left == null ? SyntaxKind.PreDecrementExpression : SyntaxKind.PostDecrementExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.MinusToken:
                parser.bvb.Kind = left == null ? SyntaxKind.UnaryMinusExpression : SyntaxKind.SubtractExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.OpenBraceToken:
                // Chooses what a '{' starts. A number alone in braces, such as "{0}", is a
                // parameter placeholder. In a terminal (initializer) context anything else is a
                // body. At statement level a leading number makes the case ambiguous. Elsewhere
                // the braces are an anonymous body.
                if (rules != null && rules.IsTerminal)
                {
                    parser.bvb.Kind = parser.boq(SyntaxKind.Number) && parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.CloseBraceToken
                        ? SyntaxKind.AnonymousBodyOrParameterExpression
                        : SyntaxKind.BodyExpression;
                }
                else if (allowStatement)
                {
                    parser.bvb.Kind = parser.boq(SyntaxKind.Number) ? SyntaxKind.AnonymousBodyOrParameterExpression : SyntaxKind.BodyExpression;
                }
                else
                {
                    parser.bvb.Kind = parser.boq(SyntaxKind.Number) && parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.CloseBraceToken
                        ? SyntaxKind.ParameterExpression
                        : SyntaxKind.AnonymousBodyContainer;
                }

                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.OpenBracketToken:
                parser.bvb.Kind = SyntaxKind.IndexAccessExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            // A '(' with nothing before it is a group, a cast or a lambda parameter list. The
            // whole parenthesised part is parsed first. The token that follows decides which one
            // it is.
            case SyntaxKind.OpenParenToken:
                if (left == null)
                {
                    var start = parser.bva;
                    left = new SyntaxNode(parser.bvb);

                    ParseArgumentList(parser, rules, left);

                    if (parser.bvb == null)
                    {
                        node = left.bkw;
                        node.bkz = SyntaxKind.GroupContainer;
                    }
                    else if (parser.bvb.Kind == SyntaxKind.SimpleLambdaExpression)
                    {
                        node = ParseExpressionNode(parser, rules, left, false);
                    }
                    else if (parser.bvb.Kind == SyntaxKind.Literal || parser.bvb.Kind == SyntaxKind.OpenParenToken || parser.bvb.Kind == SyntaxKind.Hexadecimal || parser.bvb.Kind == SyntaxKind.Number || parser.bvb.Kind == SyntaxKind.Real || parser.bvb.Kind == SyntaxKind.Char || parser.bvb.Kind == SyntaxKind.String || parser.bvb.Kind == SyntaxKind.NullKeyword)
                    {
                        node = left;
                        node.bkz = SyntaxKind.CastExpression;
                        node = ParseCast(parser, rules, null, node);
                    }
                    else
                    {
                        // After ")" a '+' or '-' is ambiguous: "(int)-1" is a cast, while "(a)-1"
                        // is a subtraction. This block tries to tell whether the parenthesised
                        // content is a value.
                        if (parser.bvb.Kind == SyntaxKind.MinusToken || parser.bvb.Kind == SyntaxKind.PlusToken)
                        {
                            var operand = parser.boy(0);
                            if (operand != null && (operand.Kind == SyntaxKind.Literal || operand.Kind == SyntaxKind.OpenParenToken || operand.Kind == SyntaxKind.Hexadecimal || operand.Kind == SyntaxKind.Number || operand.Kind == SyntaxKind.Real || operand.Kind == SyntaxKind.Char))
                            {
                                var inner = UnwrapGroup(left);
                                var end = parser.bva;
                                var isValueExpression = false;

                                if (inner.bks.Count == 1 && inner.bks[0].bkz == SyntaxKind.MethodVariableOrStaticMemberAccessExpression)
                                {
                                    isValueExpression = true;
                                }
                                else if (inner.bks.Count == 1 && (inner.bks[0].bkz == SyntaxKind.UnaryContainer || inner.bks[0].bkz == SyntaxKind.Literal))
                                {
                                    parser.bov(start);
                                    while (parser.bor(SyntaxKind.OpenParenToken))
                                    {
                                        parser.bon();
                                    }

                                    try
                                    {
                                        var typeNode = ParseAccessSuffix(parser, rules);
                                        Type aliasType = null;

                                        if (typeNode.blf != null
                                            && parser.buz.AliasTypes != null
                                            && parser.buz.AliasTypes.TryGetValue(typeNode.blf.ToString(), out aliasType))
                                        {
                                            while (parser.bor(SyntaxKind.SimpleMemberAccessExpression))
                                            {
                                                parser.bon();
                                                typeNode = ParseAccessSuffix(parser, rules);
                                                if (typeNode.blf == null)
                                                    break;

                                                // First() throws when the member does not exist, and
                                                // so does the default branch. The empty catch below
                                                // then leaves isValueExpression false, which favours
                                                // the cast reading.
                                                var memberInfo = aliasType.GetMember(typeNode.blf.ToString()).First();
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
                                                var underlyingType = Nullable.GetUnderlyingType(aliasType);
                                                aliasType = underlyingType != null ? underlyingType : aliasType;
                                            }

                                            isValueExpression = aliasType != null && aliasType.IsClass == false && (aliasType.IsPrimitive || aliasType.IsEnum);
                                        }
                                        else
                                        {
                                            // A name not found in AliasTypes counts as a value
                                            // unless its first part is "system" in any case, which
                                            // is taken as a type path.
                                            isValueExpression = typeNode.blf == null || !typeNode.blf.ToString().Equals("system", StringComparison.OrdinalIgnoreCase);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // The position always goes back to just after ')' because the
                                    // type probe above only looked ahead.
                                    parser.bov(end);
                                }

                                // A cast is chosen for empty parentheses, for one item that is not
                                // a literal, operand or binary, or for one unary item whose only
                                // suffixes are member accesses with no prefix operator.
                                if (isValueExpression == false
                                    && (inner.bks.Count == 0
                                        || (inner.bks.Count == 1
                                            && (inner.bks.Any(n => n.bkz == SyntaxKind.UnaryContainer || n.bkz == SyntaxKind.Hexadecimal || n.bkz == SyntaxKind.Number || n.bkz == SyntaxKind.Char || n.bkz == SyntaxKind.BinaryContainer || n.bkz == SyntaxKind.Real || n.bkz == SyntaxKind.String) == false
                                                || (inner.bks[0].bkz == SyntaxKind.UnaryContainer && inner.bks[0].bla == null && inner.bks[0].bld != null)))))
                                {
                                    node = left;
                                    node.bkz = SyntaxKind.CastExpression;
                                    node = ParseCast(parser, rules, null, node);
                                    break;
                                }

                                node = left.bkw;
                                node.bkz = SyntaxKind.GroupContainer;
                                break;
                            }
                        }

                        node = left.bkw;
                        node.bkz = SyntaxKind.GroupContainer;
                    }
                }
                else
                {
                    // A call directly on a plain name or generic name becomes
                    // MethodVariableOrStaticMemberAccessExpression. Whether it calls a variable
                    // delegate or a static member is decided later. Any other left side gets a
                    // normal method access.
                    var isVariableCall = left.bkz == SyntaxKind.Literal
                        || (left.bkz == SyntaxKind.UnaryContainer && left.bkt.bkz == SyntaxKind.Literal && left.bld == null)
                        || (left.bkz == SyntaxKind.UnaryContainer && left.bld != null && left.bld.bks != null && left.bld.bks.Count == 1 && left.bld.bks[0].bkz == SyntaxKind.GenericTypeExpression);

                    parser.bvb.Kind = isVariableCall ? SyntaxKind.MethodVariableOrStaticMemberAccessExpression : SyntaxKind.MethodAccessExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;

            case SyntaxKind.PlusToken:
                parser.bvb.Kind = left == null ? SyntaxKind.UnaryPlusExpression : SyntaxKind.AddExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.PlusPlusToken:
                parser.bvb.Kind = left == null ? SyntaxKind.PreIncrementExpression : SyntaxKind.PostIncrementExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            // '?.' and '?[' are merged into null-conditional accesses before the ternary or
            // nullable check.
            case SyntaxKind.QuestionToken:
                // check for null-conditional operators
                next = parser.box();
                if (next != null && next.Kind == SyntaxKind.DotToken)
                {
                    parser.bon();

                    parser.bvb.Kind = SyntaxKind.ConditionalMemberAccessExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else if (next != null && next.Kind == SyntaxKind.OpenBracketToken)
                {
                    parser.bon();

                    parser.bvb.Kind = SyntaxKind.ConditionalIndexAccessExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else
                {
                    var isNullable = ResolveConditionalToken(parser, rules, left);
                    if (isNullable.HasValue)
                        parser.bvb.Kind = isNullable.Value ? SyntaxKind.NullableTypeExpression : SyntaxKind.ConditionalExpression;
                    else
                        parser.bvb.Kind = SyntaxKind.ConditionalExpressionOrNullableTypeExpression;

                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;

            case SyntaxKind.SemicolonToken:
                node = allowStatement ? ParseEmptyStatement(parser, left) : NoNode(parser);
                break;

            case SyntaxKind.TildeToken:
                parser.bvb.Kind = allowStatement ? SyntaxKind.DisposeTypeOrBitwiseNotExpression : SyntaxKind.BitwiseNotExpression;
                node = ParseExpressionNode(parser, rules, left, false);
                break;

            case SyntaxKind.BodyExpression:
                node = new SyntaxNode(parser.bvb);
                parser.bvb.Kind = SyntaxKind.OpenBraceToken;

                ParseBlockBody(parser, rules, node);
                ExpectSemicolon(parser, node);
                break;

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

            case SyntaxKind.SimpleLambdaExpression:
            case SyntaxKind.CoalesceExpression:
                node = ParseInfixExpression(parser, rules, left, 2);
                break;

            // The ternary is tagged with precedence 2. The true branch stops at ':' and the false
            // branch is parsed as an infix operand. CombineBinary then joins condition, operator
            // and branches into one container.
            case SyntaxKind.ConditionalExpression:
            {
                // tag for ternary parsing
                var conditional = new SyntaxNode(parser.bvb) { blc = 2 };

                parser.bon();
                var whenTrue = ParseOperand(parser, SyntaxFixupRules.ForKinds(new[] { SyntaxKind.ColonToken }), false, null);
                parser.bos(SyntaxKind.ColonToken, () => ParserErrorMessages.ErrorAtTokenQuoted("Missing colon operator ':' for ternary expression at position {1} near \"{2}\".", parser.bvb));
                var branches = ParseInfixExpression(parser, rules, whenTrue, 2);
                node = CombineBinary(conditional, left, branches);
                // The condition is marked as consumed so ParseOperand does not report it as
                // unhandled.
                left.bkx = true;
                break;
            }

            // The undecided '?' case parses the true branch on a copy from bob, so the real parser
            // position is not moved. A ':' after that branch confirms a ternary; otherwise '?' is
            // a nullable type suffix.
            case SyntaxKind.ConditionalExpressionOrNullableTypeExpression:
            {
                var lookahead = parser.bob();
                lookahead.bvb.Kind = SyntaxKind.ConditionalExpression;
                lookahead.bon();
                ParseOperand(lookahead, SyntaxFixupRules.ForKinds(new[] { SyntaxKind.ColonToken }), false, null);

                if (lookahead.bor(SyntaxKind.ColonToken) == false)
                {
                    parser.bvb.Kind = SyntaxKind.NullableTypeExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                else
                {
                    parser.bvb.Kind = SyntaxKind.ConditionalExpression;
                    node = ParseExpressionNode(parser, rules, left, false);
                }
                break;
            }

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
                // With UseCaretForExponent, '^' is parsed as right-grouping exponentiation at
                // precedence 13 instead of xor at 6.
                if (parser.buz.UseCaretForExponent)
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

            case SyntaxKind.UnaryPlusExpression:
            case SyntaxKind.UnaryMinusExpression:
            case SyntaxKind.BitwiseNotExpression:
            case SyntaxKind.LogicalNotExpression:
            case SyntaxKind.PreIncrementExpression:
            case SyntaxKind.PreDecrementExpression:
                node = ParsePrefixOperator(parser, rules, left);
                break;

            case SyntaxKind.CastExpression:
                node = ParseCast(parser, rules, null, left);
                break;

            case SyntaxKind.PostIncrementExpression:
            case SyntaxKind.PostDecrementExpression:
            case SyntaxKind.NullableTypeExpression:
                node = ParsePostfixOperator(parser, rules, left);
                break;

            case SyntaxKind.SimpleMemberAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                node.bld.bks.Last().bkt = ConsumeNode(parser);
                break;

            // Null-conditional access has the same three forms as normal access: call, generic
            // call (when type arguments follow '<') and plain member.
            case SyntaxKind.ConditionalMemberAccessExpression:
                if (parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.OpenParenToken)
                {
                    parser.bvb.Kind = SyntaxKind.ConditionalMethodAccessExpression;
                    node = ParsePostfixOperator(parser, rules, left);
                    member = node.bld.bks.Last();
                    member.bkt = ConsumeNode(parser);
                    ParseCallArguments(parser, rules, member);
                }
                else if (parser.boy(1) != null && parser.boy(1).Kind == SyntaxKind.LessThanToken && HasTypeArgumentsAhead(parser, 2))
                {
                    parser.bvb.Kind = SyntaxKind.ConditionalMethodGenericAccessExpression;
                    node = ParsePostfixOperator(parser, rules, left);
                    member = node.bld.bks.Last();
                    member.bkt = ConsumeNode(parser);

                    ParseGenericArguments(parser, rules, member);
                    member.bks = member.bkw.bks;
                    ParseCallArguments(parser, rules, member);
                }
                else
                {
                    node = ParsePostfixOperator(parser, rules, left);
                    node.bld.bks.Last().bkt = ConsumeNode(parser);
                }
                break;

            case SyntaxKind.ConditionalIndexAccessExpression:
            case SyntaxKind.IndexAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                ParseBracketArguments(parser, rules, node.bld.bks.Last());
                break;

            case SyntaxKind.GenericTypeExpression:
                node = ParsePostfixOperator(parser, rules, left);
                ParseGenericArguments(parser, rules, node.bld.bks.Last());
                break;

            case SyntaxKind.MethodAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                member = node.bld.bks.Last();
                member.bkt = ConsumeNode(parser);

                ParseCallArguments(parser, rules, member);
                break;

            case SyntaxKind.MethodGenericAccessExpression:
                node = ParsePostfixOperator(parser, rules, left);
                member = node.bld.bks.Last();
                member.bkt = ConsumeNode(parser);

                ParseGenericArguments(parser, rules, member);
                member.bks = member.bkw.bks;

                ParseCallArguments(parser, rules, member);
                break;

            // For "name(...)" the arguments belong on the name node itself, not on its
            // UnaryContainer, when no suffix has been applied yet. The token is renamed to '(' so
            // ParseArgumentList will consume it.
            case SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
            {
                // variable
                node = left;
                var target = node;
                if (node.bkz == SyntaxKind.UnaryContainer && left.bkt.bkz == SyntaxKind.Literal)
                {
                    if (left.bld == null)
                        target = node.bkt;
                }

                // The node takes the call kind, and the current token is renamed so the argument
                // parser sees an opening parenthesis.
                target.bkz = parser.bvb.Kind;
                parser.bvb.Kind = SyntaxKind.OpenParenToken;

                ParseArgumentList(parser, rules, target);
                break;
            }

            case SyntaxKind.HashToken:
            case SyntaxKind.ColonColonToken:
            case SyntaxKind.MinusGreaterThanToken:
                node = ThrowUnsupportedOperator(parser);
                break;

            case SyntaxKind.AnonymousBodyContainer:
                node = ConsumeNode(parser);

                parser.bot();
                parser.bvb.Kind = SyntaxKind.OpenBraceToken;

                ParseBlockBody(parser, rules, node);
                break;

            case SyntaxKind.AnonymousBodyOrParameterExpression:
                node = ConsumeNode(parser);

                parser.bot();
                parser.bvb.Kind = SyntaxKind.OpenBraceToken;

                ParseBlockBody(parser, rules, node);
                break;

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

            case SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
            case SyntaxKind.ExponentAssignmentExpression:
                node = ParseInfixExpression(parser, rules, left, 1);
                break;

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

            // Joins the three tokens '{', number and '}' into one ParameterExpression spanning
            // from the first token's start to the last token's end.
            case SyntaxKind.ParameterExpression:
            {
                var text = parser.bvb.ParserText;
                var from = parser.bvb.bti;
                var name = parser.bvb.Value;

                parser.bou();
                name += parser.bvb.Value;

                parser.bou();
                name += parser.bvb.Value;
                var to = parser.bvb.btg;

                parser.bou();
                node = new SyntaxNode(new TokenInfo(SyntaxKind.ParameterExpression, name, text, from, to));
                break;
            }

            default:
                throw ParserErrorMessages.ErrorAtTokenQuoted("Unsupported token \"{0}\" at position {1} near \"{2}\".", parser.bvb);
        }

        return node;
    }

    /// <summary>
    /// Precedence runs from 1 (assignment) through 2 (lambda, coalesce, ternary, range, in), 3
    /// (||), 4 (&amp;&amp;), 5 (|), 6 (xor), 7 (&amp;), 8 (equality), 9 (relational, is, as), 10
    /// (shift), 11 (additive), 12 (multiplicative) to 13 (exponent). This method defers building
    /// until the right operand exists.
    /// </summary>
    internal static SyntaxNode ParseBinaryExpression(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, int precedence)
    {
        var operatorNode = new SyntaxNode(parser.bvb) { blc = precedence };
        parser.bon();

        return new SyntaxNode(SyntaxKind.PendingExpression)
        {
            bli = new Func<SyntaxNode, SyntaxNode>(right => AppendBinaryOperator(operatorNode, left, right))
        };
    }

    /// <summary>
    /// Places a lower-precedence operator into an existing BinaryContainer. bkv holds the most
    /// recently added operator and blb links each operator to its parent. The loop climbs while the
    /// new operator binds looser than the current one. For "a * b + c", '+' (11) climbs past '*'
    /// (12) and becomes the new root in ble.
    /// </summary>
    internal static SyntaxNode AppendBinaryOperator(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.blf);
        if (right == null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.blf);

        operatorNode.bla = left;
        left.bkx = true;

        SyntaxNode container;
        // If right is a single operand, it is wrapped in a new container with this operator as
        // both root and most recent. The operand's blb is pointed back at the operator so later
        // climbs can reach it.
        if (right.bkz != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer)
            {
                ble = operatorNode,
                bkv = operatorNode
            };

            operatorNode.bku = container;
            operatorNode.bld = right;
            right.blb = operatorNode;
            return container;
        }

        container = right;

        operatorNode.bku = container;
        var current = container.bkv;
        container.bkv = operatorNode;

        while (current != null && operatorNode.blc < current.blc)
            current = current.blb;

        // When the climb runs past the root, the new operator takes over the whole existing tree
        // as its right side.
        if (current == null)
        {
            operatorNode.bld = container.ble;
            container.ble = operatorNode;
            operatorNode.bld.blb = operatorNode;
        }
        else
        {
            // Otherwise the new operator is spliced in as the left child of the first operator
            // that does not bind looser. That child's former subtree becomes the new operator's
            // right side.
            operatorNode.blb = current;
            operatorNode.bld = current.bla;
            current.bla = operatorNode;
            operatorNode.bld.blb = operatorNode;
        }

        return container;
    }

    internal static SyntaxNode ParseInfixExpression(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, int precedence)
    {
        var operatorNode = new SyntaxNode(parser.bvb);
        operatorNode.blc = precedence;
        parser.bon();

        var right = ParseOperand(parser, rules, false, null);
        return CombineBinary(operatorNode, left, right);
    }

    /// <summary>
    /// Same splice as AppendBinaryOperator, with different climbing rules. A strictly higher
    /// precedence attaches directly under the most recent operator. Equal or lower precedence
    /// climbs with &lt;=, then goes one extra level up. This is what makes same-level chains such
    /// as assignment or lambda group to the right.
    /// </summary>
    internal static SyntaxNode CombineBinary(SyntaxNode operatorNode, SyntaxNode left, SyntaxNode right)
    {
        if (left == null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.blf);
        if (right == null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".", operatorNode.blf);

        operatorNode.bla = left;
        left.bkx = true;

        SyntaxNode container;
        if (right.bkz != SyntaxKind.BinaryContainer)
        {
            container = new SyntaxNode(SyntaxKind.BinaryContainer)
            {
                ble = operatorNode,
                bkv = operatorNode
            };

            operatorNode.bku = container;
            operatorNode.bld = right;
            return container;
        }

        container = right;

        operatorNode.bku = container;
        var current = container.bkv;
        container.bkv = operatorNode;

        // A tighter operator, for example '^' at 13 arriving over '+' at 11, only wraps the left
        // operand of the most recent operator. No climbing is needed.
        if (operatorNode.blc > current.blc)
        {
            operatorNode.blb = current;
            operatorNode.bld = current.bla;
            current.bla = operatorNode;
            operatorNode.bld.blb = operatorNode;
            return container;
        }

        while (current.blb != null && operatorNode.blc <= current.blc)
            current = current.blb;

        // The extra step moves past the last operator that matched <=. The new node then hangs
        // above it. Reaching null means it becomes the new root.
        current = current.blb;

        if (current == null)
        {
            operatorNode.bld = container.ble;
            container.ble = operatorNode;
        }
        else
        {
            operatorNode.blb = current;
            operatorNode.bld = current.bla;
            current.bla = operatorNode;
            operatorNode.bld.blb = operatorNode;
        }

        return container;
    }

    /// <summary>
    /// Switch sections are groups of consecutive case or default labels sharing one body. A body
    /// stops at the next 'case' or at 'default:'. 'default' alone, as in "default(T)", does not end
    /// it. Only one default is allowed. Its body goes in bld, and other sections go in bks with the
    /// labels as children and the body in bkt.
    /// </summary>
    internal static SyntaxNode ParseSwitchStatement(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var labelRules = SyntaxFixupRules.ForKinds(new[] { SyntaxKind.ColonToken });
        var sectionRules = SyntaxFixupRules.ForPredicate(new Func<SyntaxParser, bool>(p =>
            p.bor(SyntaxKind.CaseKeyword) || (p.bor(SyntaxKind.DefaultKeyword) && p.boq(SyntaxKind.ColonToken))));

        var node = ParseKeywordWithParens(parser, rules);
        node.bks = new List<SyntaxNode>();
        parser.boo(SyntaxKind.OpenBraceToken, false);

        var hasDefault = false;
        while (true)
        {
            var labels = new List<SyntaxNode>();
            var isDefault = false;

            while (true)
            {
                if (parser.bor(SyntaxKind.CaseKeyword))
                {
                    var label = ParseKeywordValue(parser, labelRules);
                    parser.bop(SyntaxKind.ColonToken, () => ParserErrorMessages.ErrorAtTokenQuoted("Missing colon operator ':' for switch case expression at position {1} near \"{2}\".", parser.bvb));
                    labels.Add(label);
                }
                else
                {
                    if (parser.bor(SyntaxKind.DefaultKeyword) == false)
                        break;

                    if (hasDefault)
                        throw ParserErrorMessages.ErrorAtTokenQuoted("Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".", parser.bvb);

                    isDefault = true;
                    hasDefault = true;

                    var label = ConsumeNode(parser);
                    parser.boo(SyntaxKind.ColonToken, false);
                    labels.Add(label);
                }
            }

            // No label at this position means the closing brace was reached.
            if (labels.Count <= 0)
                break;

            var body = new SyntaxNode(SyntaxKind.ExpressionContainer, ParseExpressionList(parser, sectionRules));

            if (isDefault)
                node.bld = body;
            else
                node.bks.Add(new SyntaxNode(SyntaxKind.ExpressionContainer, labels) { bkt = body });
        }

        parser.boo(SyntaxKind.CloseBraceToken, false);
        ExpectSemicolon(parser, node);
        return node;
    }

    internal static SyntaxNode ParseKeywordStatement(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();
        ParseBlockBody(parser, rules, node);
        return node;
    }

    /// <summary>
    /// A '{' gives a braced list of statements. Without one, the body is a single statement parsed
    /// by ParseOperand. Rules are passed into braces only for 'new' initializers, so nested blocks
    /// parse with default rules.
    /// </summary>
    internal static void ParseBlockBody(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        // supports braces as body
        if (parser.bor(SyntaxKind.OpenBraceToken))
        {
            parser.boo(SyntaxKind.OpenBraceToken, false);

            var blockRules = rules != null && rules.IsTerminal && node.bkz == SyntaxKind.NewKeyword ? rules : null;
            node.bkt = new SyntaxNode(SyntaxKind.BodyContainer, ParseExpressionList(parser, blockRules));

            parser.boo(SyntaxKind.CloseBraceToken, true);
            return;
        }

        node.bkt = new SyntaxNode(SyntaxKind.BodyContainer, new List<SyntaxNode> { ParseOperand(parser, rules, true, null) });
    }

    internal static SyntaxNode ParseKeywordValue(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();
        node.bkt = ParseOperand(parser, rules, false, null);
        return node;
    }

    internal static SyntaxNode ParseTypeOf(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();

        if (parser.bor(SyntaxKind.OpenParenToken))
        {
            parser.boo(SyntaxKind.OpenParenToken, false);

            var typeRules = SyntaxFixupRules.ForKinds(new[] { SyntaxKind.CloseParenToken });
            node.bkw = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode> { ParseOperand(parser, typeRules, false, null) });

            parser.boo(SyntaxKind.CloseParenToken, false);
            return node;
        }

        // typeof without parentheses is always rejected.
        throw new Exception("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}");
    }

    internal static SyntaxNode ParseKeywordWithParens(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();
        ParseArgumentList(parser, rules, node);
        return node;
    }

    internal static void ParseArgumentList(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        if (parser.bor(SyntaxKind.OpenParenToken) == false)
        {
            node.bkw = new SyntaxNode(SyntaxKind.GroupContainer, new List<SyntaxNode>());
            return;
        }

        parser.boo(SyntaxKind.OpenParenToken, false);
        node.bkw = new SyntaxNode(SyntaxKind.GroupContainer, ParseExpressionList(parser, null));
        parser.boo(SyntaxKind.CloseParenToken, true);
    }

    /// <summary>
    /// The list must hold at most one item. A comma list arrives as one CommaContainer whose
    /// children become the arguments. "&lt;&gt;" gives an empty parameter container.
    /// </summary>
    internal static void ParseGenericArguments(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        parser.boo(SyntaxKind.LessThanToken, false);

        var argumentRules = SyntaxFixupRules.ForKinds(new[] { SyntaxKind.GreaterThanToken });
        argumentRules.IsLenient = true;

        var list = ParseExpressionList(parser, argumentRules);
        if (list.Count > 1)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Unsupported parameter list at position {1} near \"{2}\".", node.blf);

        node.bkw = list.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>())
            : list[0].bks != null
                ? new SyntaxNode(SyntaxKind.GroupParameterContainer, list[0].bks)
                : new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { list[0] });

        parser.boo(SyntaxKind.GreaterThanToken, true);
    }

    internal static void ParseBracketArguments(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        parser.boo(SyntaxKind.OpenBracketToken, false);

        var list = ParseExpressionList(parser, null);
        if (list.Count > 1)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Unsupported parameter list at position {1} near \"{2}\".", node.blf);

        node.bkw = list.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode>())
            : list[0].bks != null
                ? new SyntaxNode(SyntaxKind.GroupArrayContainer, list[0].bks)
                : new SyntaxNode(SyntaxKind.GroupArrayContainer, new List<SyntaxNode> { list[0] });

        parser.boo(SyntaxKind.CloseBracketToken, true);
    }

    internal static void ParseCallArguments(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode node)
    {
        parser.boo(SyntaxKind.OpenParenToken, false);

        // Strict rules let "name: value" parse as a named argument instead of a label.
        var list = ParseExpressionList(parser, new SyntaxFixupRules { IsStrict = true });
        if (list.Count > 1)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Unsupported parameter list at position {1} near \"{2}\".", node.blf);

        node.bkw = list.Count == 0
            ? new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode>())
            : list[0].bks != null
                ? new SyntaxNode(SyntaxKind.GroupParameterContainer, list[0].bks)
                : new SyntaxNode(SyntaxKind.GroupParameterContainer, new List<SyntaxNode> { list[0] });

        parser.boo(SyntaxKind.CloseParenToken, true);
    }

    internal static SyntaxNode ParseKeywordWithBlock(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = ParseKeywordWithParens(parser, rules);
        ParseBlockBody(parser, rules, node);
        return node;
    }

    internal static SyntaxNode ParseAccessSuffix(SyntaxParser parser, SyntaxFixupRules rules)
    {
        var node = ConsumeNode(parser);

        if (parser.bvb.Kind == SyntaxKind.QuestionToken)
        {
            parser.bon();
            node.blj = true;
        }

        while (parser.bor(SyntaxKind.DotToken))
        {
            parser.bvb.Kind = SyntaxKind.SimpleMemberAccessExpression;
            node = ParseExpressionNode(parser, rules, node, false);

            if (parser.bvb.Kind == SyntaxKind.QuestionToken)
            {
                parser.bon();
                node.blj = true;
            }
        }

        if (parser.bor(SyntaxKind.LessThanToken))
        {
            parser.bvb.Kind = SyntaxKind.GenericTypeExpression;
            node = ParseExpressionNode(parser, rules, node, false);
        }

        // A '?' after the type name or any dotted part marks it nullable through blj.
        return node;
    }

    internal static SyntaxNode ParseJumpStatement(SyntaxParser parser)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bou();
        return ExpectSemicolon(parser, node);
    }

    internal static SyntaxNode ExpectSemicolon(SyntaxParser parser, SyntaxNode node)
    {
        parser.boo(SyntaxKind.SemicolonToken, false);
        node.bky = true;
        return node;
    }

    internal static SyntaxNode MarkStatementEnd(SyntaxParser parser, SyntaxNode node)
    {
        node.bkx = true;
        node.bky = true;
        return node;
    }

    /// <summary>
    /// A ';' ends the statement it follows. With nothing before it, the ';' becomes an empty
    /// statement node.
    /// </summary>
    internal static SyntaxNode ParseEmptyStatement(SyntaxParser parser, SyntaxNode parent)
    {
        if (parent != null)
            parent.bkx = true;
        else
            parent = new SyntaxNode(parser.bvb);

        parser.bon();
        parent.bky = true;
        return parent;
    }

    /// <summary>
    /// Returning null makes ParseOperand stop. Closing tokens are left unconsumed for the enclosing
    /// parser.
    /// </summary>
    internal static SyntaxNode NoNode(SyntaxParser parser)
    {
        return null;
    }

    /// <summary>
    /// Parses statements until one comes back null, for example at a closer or at the end of input.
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

        // A statement-level comma list that began with a number followed by another number, as in
        // "1,2;", is rejected at the first recorded comma token.
        if (list.Any(n => n.bkz == SyntaxKind.CommaContainer && n.bky && n.blk))
        {
            var token = list.First(n => n.bkz == SyntaxKind.CommaContainer && n.bky && n.blk).bll;
            throw ParserErrorMessages.ErrorAtToken("Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}", ",", token);
        }

        return list;
    }

    /// <summary>
    /// Main loop of the parser. Each ParseExpressionNode call extends node with one more token's
    /// worth of tree. Binary operators come back as PendingExpression closures. These are held in
    /// pending until their right operand is known, then invoked in reverse order so the latest
    /// operator receives the operand first.
    /// </summary>
    internal static SyntaxNode ParseOperand(SyntaxParser parser, SyntaxFixupRules rules, bool allowStatement, SyntaxNode left = null)
    {
        var node = left;
        SyntaxNode previous = null;
        var allow = allowStatement;
        var pending = new List<SyntaxNode>();

        while (true)
        {
            var awaitingOperand = false;

            previous = node;
            node = ParseExpressionNode(parser, rules, node, allow);

            // After a binary operator, allow is cleared so its right operand cannot be treated as
            // a statement. awaitingOperand keeps the loop going even if the operator looked like
            // the end.
            if (node != null && node.bkz == SyntaxKind.PendingExpression)
            {
                allow = false;
                pending.Add(node);
                node = null;
                awaitingOperand = true;
            }
            else if (node == null)
            {
                // A null result means the current token ended the expression. The last real node
                // is kept. Pending operators are folded in here only when statement mode was
                // switched off by an operator. Folding turns allow back on so parsing can continue
                // after the completed binary expression.
                if (previous != null)
                {
                    node = previous;
                    if (pending.Count <= 0 || allowStatement == allow)
                        break;

                    pending.Reverse();
                    foreach (var binary in pending)
                        node = binary.bli.Invoke(node);

                    pending.Clear();
                    allow = true;
                }
            }
            else if (previous != null && !ReferenceEquals(previous, node) && previous.bkx == false)
            {
                throw ParserErrorMessages.ErrorAtTokenQuoted("Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".", previous.blf);
            }

            // Ends on a finished statement (bky), on null, or when bvc reports no more input. The
            // one exception is a pending operator that still needs its operand.
            if (awaitingOperand == false && (node == null || node.bky || parser.bvc == false))
                break;
        }

        // At end of input, a statement-level expression counts as terminated even without a
        // semicolon.
        if (parser.bvc == false && allowStatement && node != null && node.bky == false)
            node.bky = true;

        // Pending operators left over at loop exit are applied last to last, so the most recent
        // operator takes the final operand.
        if (pending.Count > 0)
        {
            pending.Reverse();
            foreach (var binary in pending)
                node = binary.bli.Invoke(node);
        }

        return node;
    }

    internal static SyntaxNode ConsumeNode(SyntaxParser parser)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();
        return node;
    }

    internal static SyntaxNode ParseTokenWithParent(SyntaxParser parser, SyntaxNode parent)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();

        if (parent != null)
        {
            node.bla = parent;
            parent.bkx = true;
        }

        return node;
    }

    internal static SyntaxNode ParsePostfixOperator(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode parent)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();
        return AttachUnaryOperand(parent, node);
    }

    /// <summary>
    /// Postfix operators pile onto a single UnaryContainer. The operand is in bkt and the suffixes
    /// in bld are applied in order. "a.b[0]++" stays one container with three suffixes.
    /// </summary>
    internal static SyntaxNode AttachUnaryOperand(SyntaxNode parent, SyntaxNode node)
    {
        if (parent == null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", node.blf);

        SyntaxNode container;
        if (parent.bkz == SyntaxKind.UnaryContainer)
        {
            container = parent;
            if (container.bld == null)
                container.bld = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());

            container.bld.bks.Add(node);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer)
            {
                bkt = parent,
                bld = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { node })
            };
        }

        node.bku = container;
        parent.bkx = true;

        return container;
    }

    internal static SyntaxNode ParsePrefixOperator(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left)
    {
        var node = new SyntaxNode(parser.bvb);
        parser.bon();

        var right = ParseExpressionNode(parser, rules, null, false);
        return BuildPreUnary(left, node, right);
    }

    internal static SyntaxNode ParseCast(SyntaxParser parser, SyntaxFixupRules rules, SyntaxNode left, SyntaxNode node)
    {
        var right = ParseExpressionNode(parser, rules, null, false);
        return BuildPreUnary(left, node, right);
    }

    /// <summary>
    /// Prefix operators pile onto the operand's container in bla. A prefix cannot follow an
    /// expression, so any left operand is rejected.
    /// </summary>
    internal static SyntaxNode BuildPreUnary(SyntaxNode left, SyntaxNode node, SyntaxNode operand)
    {
        if (left != null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".", left.blf);

        if (operand == null)
            throw ParserErrorMessages.ErrorAtTokenQuoted("Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".", node.blf);

        SyntaxNode container;
        if (operand.bkz == SyntaxKind.UnaryContainer)
        {
            container = operand;
            if (container.bla == null)
                container.bla = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode>());

            container.bla.bks.Add(node);
        }
        else
        {
            container = new SyntaxNode(SyntaxKind.UnaryContainer)
            {
                bkt = operand,
                bla = new SyntaxNode(SyntaxKind.ExpressionContainer, new List<SyntaxNode> { node })
            };
            node.bku = container;
            node.bkx = true;
        }

        return container;
    }

    internal static SyntaxNode ThrowUnsupportedKeyword(SyntaxParser parser)
    {
        throw ParserErrorMessages.ErrorWithText("Unsupported keyword \"{0}\" at position {1} near \"{2}\".", parser.bvb, parser.bvb.Value);
    }

    internal static SyntaxNode ThrowUnsupportedOperator(SyntaxParser parser)
    {
        throw ParserErrorMessages.ErrorAtTokenQuoted("Unsupported operator \"{0}\" at position {1} near \"{2}\".", parser.bvb);
    }
}
