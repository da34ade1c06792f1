/*
 * Parses the text of a search box into a QueryNode tree in two passes. Lex walks the characters
 * once and builds a flat token list that always ends in an End token. The nested Parser then walks
 * that list with a single cursor, going down from OR (loosest) through AND and NOT, proximity and
 * leading signs to words, phrases, brackets and field targets. Word-level signs such as #, ~, %, *
 * and ? are read last by WordFrom, which handles both lexed words and the words split out of
 * quoted phrases. Syntax problems surface as SearchSyntaxException with a zero-based offset into
 * the original text, sometimes with a length, while the message shows the offset plus one.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Search;

/// <summary>
/// Turns search text into a tree. Works in two steps: it lexes the text into tokens,
/// then parses the tokens.
/// </summary>
public static partial class QueryParser
{
    /// <summary>Reads a search into a tree the rest of the engine can work with.</summary>
    /// <exception cref="SearchSyntaxException">The text isn't valid search syntax. The
    /// message explains what is wrong and where.</exception>
    public static QueryNode Parse(string query)
    {
        // Null throws ArgumentNullException rather than a SearchSyntaxException. Blank or
        // whitespace-only text is caught next, before lexing, so the parser never sees a token
        // list holding only End.
        ArgumentNullException.ThrowIfNull(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new SearchSyntaxException("Type something to search for.", 0);
        }

        // The parser keeps the query only to place the "ends too soon" error at its last
        // character; every other position comes from the tokens.
        var parser = new Parser(query, Lex(query));
        return parser.ParseAll();
    }

    #region Lexing

    /// <summary>The proximity connectors "w/5" and "pre/5".</summary>
    [GeneratedRegex(@"^(w|pre)/(\d*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProximityPattern();

    // A word before a colon is a field prefix only when it looks like a field name:
    // a letter or underscore first, then letters, digits, underscores, spaces, dots
    // and hyphens.
    [GeneratedRegex(@"^[\p{L}_][\p{L}\p{N}_ .\-]*$")]
    private static partial Regex FieldNamePattern();

    /// <summary>
    /// Splits the search text into tokens.
    /// Characters inside quotation marks are taken as they are.
    /// </summary>
    internal static List<Token> Lex(string q)
    {
        // Each token records its zero-based start and its length in the original text, so later
        // errors and node spans can point back into what was typed. Whitespace only separates
        // tokens and never becomes one, except when escaped inside a word. The End token appended
        // after the loop is the sentinel the parser's Peek depends on.
        var tokens = new List<Token>();
        var i = 0;
        while (i < q.Length)
        {
            var c = q[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            switch (c)
            {
                case '(':
                    tokens.Add(new Token(Kind.Open, "(", i, 1));
                    i++;
                    break;
                case ')':
                    tokens.Add(new Token(Kind.Close, ")", i, 1));
                    i++;
                    // A boost after a closing bracket is consumed and discarded here, so "(a OR
                    // b)^2" lexes the same as "(a OR b)".
                    SkipBoost(q, ref i);
                    break;
                // Straight and curly quotes are interchangeable: any of the three marks closes a
                // phrase opened by any other, so “budget" still pairs up.
                case '"':
                case '“':
                case '”':
                    var close = i + 1;
                    while (close < q.Length && q[close] is not ('"' or '“' or '”'))
                    {
                        close++;
                    }

                    // Reaching the end with no closing mark is reported at the opening mark, not
                    // at the end of the text.
                    if (close >= q.Length)
                    {
                        throw new SearchSyntaxException(
                            $"The quote mark at character {i + 1} isn't closed. Add another \" at the end of the phrase.",
                            i);
                    }

                    // The inner text is kept raw, backslashes and signs included; PhraseFrom or
                    // NearPhrase splits it into words later.
                    var inner = q[(i + 1)..close];
                    var phraseStart = i;
                    i = close + 1;
                    // "budget meeting"~5 also allows 5 extra words in between:
                    // the phrase turned into a closeness search.
                    var slop = 0;
                    // Only a single ~ right after the closing quote starts a slop. A doubled ~~ is
                    // not taken as slop and is lexed on the next pass as the start of a word.
                    if (i < q.Length && q[i] == '~' && !(i + 1 < q.Length && q[i + 1] == '~'))
                    {
                        var digitsStart = i + 1;
                        var digitsEnd = digitsStart;
                        while (digitsEnd < q.Length && char.IsAsciiDigit(q[digitsEnd]))
                        {
                            digitsEnd++;
                        }

                        // The number must be plain ASCII digits no larger than 10000. A missing
                        // number, an int overflow or a larger value all raise the error,
                        // highlighted from the ~ to the end of the digits. A slop of 0 ("~0") is
                        // accepted and later parsed as an ordinary phrase.
                        if (digitsEnd != digitsStart
                            && int.TryParse(
                                q[digitsStart..digitsEnd],
                                NumberStyles.None,
                                CultureInfo.InvariantCulture,
                                out slop)
                            && slop <= 10000)
                        {
                            i = digitsEnd;
                        }
                        else
                        {
                            throw new SearchSyntaxException(
                                $"The “~” after the phrase at character {i + 1} needs a number of words, like \"budget meeting\"~5.",
                                i,
                                digitsEnd - i);
                        }
                    }

                    // A boost may follow the slop, as in "a b"~3^2. The phrase token then runs
                    // from the opening quote to the end of everything consumed.
                    SkipBoost(q, ref i);
                    tokens.Add(new Token(Kind.Phrase, inner, phraseStart, i - phraseStart) { Slop = slop });
                    break;
                default:
                    // A "+", "-" or "!" at the start of a word, a quote or a bracket is an
                    // operator; one inside a word stays part of the word.
                    if ((c is '!' or '+' or '-')
                        && i + 1 < q.Length
                        && (char.IsLetter(q[i + 1]) || q[i + 1] is '"' or '#' or '%' or '(' or '“'))
                    {
                        // A sign is an operator only when it is directly followed by a letter or
                        // by one of " # % ( “, so "-5" and a lone "-" lex as words. A "!" gives a
                        // Minus token just like "-", but keeps "!" as its text for messages.
                        tokens.Add(new Token(c == '+' ? Kind.Plus : Kind.Minus, c.ToString(), i, 1));
                        i++;
                        break;
                    }

                    // A "\" makes the next special character ordinary text, so it stays in
                    // the word. A field name followed by a colon becomes a field prefix.
                    var start = i;
                    // The word runs until whitespace, a bracket or a quote mark. Other
                    // punctuation, including ~, ^, [ and ], stays in the word for WordFrom and the
                    // range code to read.
                    var text = new StringBuilder();
                    var escaped = false;
                    while (i < q.Length && !char.IsWhiteSpace(q[i]) && q[i] is not ('(' or ')') && !IsQuote(q[i]))
                    {
                        // An escape copies the following character without its backslash and marks
                        // the whole word Escaped. That stops the word being read as a connector, a
                        // bracket range or a word carrying signs. A backslash before any other
                        // character, or at the very end, is kept as an ordinary character.
                        if (q[i] is '\\' && i + 1 < q.Length && IsEscapable(q[i + 1]))
                        {
                            text.Append(q[i + 1]);
                            i += 2;
                            escaped = true;
                            continue;
                        }

                        // The colon test runs on the text collected so far, with escapes already
                        // resolved. So "date\ filed:x" yields the field prefix "date filed", while
                        // "12:30" stays one word because it starts with a digit. An escaped colon
                        // is appended above and never reaches this check.
                        if (q[i] == ':' && text.Length > 0 && FieldNamePattern().IsMatch(text.ToString()))
                        {
                            // The prefix token covers the name and its colon, but its text leaves
                            // the colon out. "author:smith" gives FieldPrefix "author" at 0 with
                            // length 7, then Word "smith" at 7 with length 5. Scanning continues
                            // in the same word, so "a:b:c" yields two prefixes and a word.
                            tokens.Add(new Token(Kind.FieldPrefix, text.ToString(), start, i - start + 1));
                            text.Clear();
                            escaped = false;
                            start = i + 1;
                            i++;
                            continue;
                        }

                        text.Append(q[i]);
                        i++;
                    }

                    // When a word ends right after a prefix colon, as in "author:" alone, no Word
                    // token is added; the parser then reports that nothing follows the prefix.
                    if (text.Length > 0)
                    {
                        tokens.Add(new Token(Kind.Word, text.ToString(), start, i - start) { Escaped = escaped });
                    }

                    break;
            }
        }

        tokens.Add(new Token(Kind.End, "", q.Length, 0));
        return tokens;
    }

    /// <summary>The quotation marks Word and the search box use as well as straight quotes.</summary>
    private static bool IsQuote(char c) => c is '"' or '“' or '”';

    /// <summary>The characters a "\" can escape to make them ordinary text: punctuation,
    /// operators, quotes. Whitespace is too, so "\ " is a space escaped rather than a
    /// separator, but a letter or a digit is an ordinary character and a "\"
    /// before one of those stays as it is.</summary>
    private static bool IsEscapable(char c) => char.IsWhiteSpace(c) || c is '!' or '"' or '#' or '%' or '&' or '(' or ')' or '*' or '+' or '-' or '/' or ':' or '?' or '[' or '\\' or ']' or '^' or '{' or '|' or '}' or '~' or '“' or '”';

    /// <summary>Skips a boost such as "^2" or "^0.5" after a bracket or a phrase.</summary>
    private static void SkipBoost(string q, ref int i)
    {
        // A ^ is consumed only when at least one digit or dot follows it, and then the whole run
        // of digits and dots goes with it. A bare ^ leaves i unchanged and is lexed as a word on
        // the next pass.
        if (i >= q.Length || q[i] != '^')
        {
            return;
        }

        var j = i + 1;
        while (j < q.Length && (char.IsAsciiDigit(q[j]) || q[j] == '.'))
        {
            j++;
        }

        if (j > i + 1)
        {
            i = j;
        }
    }

    #endregion

    #region Tokens

    /// <summary>
    /// One lexed unit. Kind decides how the parser treats it. Text is the word, the phrase contents
    /// or the field name, with escapes resolved. Position and Length are offsets into the query,
    /// used for error highlights and node spans.
    /// </summary>
    internal sealed record Token(Kind Kind, string Text, int Position, int Length)
    {
        /// <summary>The extra words a quoted phrase allows, from "~5" after it.</summary>
        public int Slop { get; init; }

        /// <summary>
        /// True when the word held a "\" escape, so it is never read as a connector or
        /// any other syntax.
        /// </summary>
        public bool Escaped { get; init; }

        /// <summary>
        /// Compares case-insensitively and accepts &amp;&amp; and || as spellings of and and or.
        /// Only unescaped Word tokens qualify, so a quoted "and" or an escaped \&amp;&amp; is
        /// searched for as text.
        /// </summary>
        public bool Is(string word) =>
            Kind == Kind.Word && !Escaped
            && (Text.Equals(word, StringComparison.OrdinalIgnoreCase)
                || word == "and" && Text == "&&"
                || word == "or" && Text == "||");

        /// <summary>The match for w/5 or pre/5, or an empty match.</summary>
        public Match Proximity =>
            Kind == Kind.Word && !Escaped ? QueryParser.ProximityPattern().Match(Text) : Match.Empty;

        /// <summary>
        /// Also true for "w/" or "pre/" with no number, because the pattern allows empty digits;
        /// ParseNear turns that case into a "needs a number" error.
        /// </summary>
        public bool IsProximity => Proximity.Success;

        /// <summary>A word the parser reads as a connector, in any case: and, or, not,
        /// contains, w/n or pre/n.</summary>
        public bool IsConnector => Is("and") || Is("or") || Is("not") || Is("contains") || IsProximity;
    }

    /// <summary>
    /// Plus and Minus come only from signs at the start of a term, and Minus also covers "!". End
    /// is the sentinel that follows the last real token.
    /// </summary>
    internal enum Kind
    {
        Word,
        Phrase,
        Open,
        Close,
        FieldPrefix,
        Plus,
        Minus,
        End,
    }

    #endregion

    #region Parsing

    /// <summary>
    /// Holds the cursor over the token list. Each parse method consumes what it recognizes and
    /// returns with _at on the first token it cannot use, which its caller then examines.
    /// </summary>
    private sealed class Parser(string query, List<Token> tokens)
    {
        /// <summary>
        /// Index of the next unread token. It only moves forward, one token at a time, except when
        /// FieldTarget jumps it past a bracketed range it has already scanned.
        /// </summary>
        private int _at;

        /// <summary>
        /// Peek clamps to the last token, so looking past the end keeps returning End instead of
        /// throwing; FieldTarget also uses Peek(-1) to reach the token consumed last. Next does not
        /// clamp, and each call in this class follows a check of the current token's kind.
        /// </summary>
        private Token Peek(int ahead = 0) => tokens[Math.Min(_at + ahead, tokens.Count - 1)];

        private Token Next() => tokens[_at++];

        public QueryNode ParseAll()
        {
            var node = ParseOr();
            // ParseOr stops at the first token no rule can use, so anything other than End left
            // here was not understood. Two terms with no connector between them, such as a word
            // followed by a quoted phrase or a bracket, end up here and are reported at the second
            // term.
            var t = Peek();
            if (t.Kind == Kind.Close)
            {
                throw new SearchSyntaxException(
                    $"There's a closing bracket “)” at character {t.Position + 1} with no opening bracket before it.",
                    t.Position);
            }

            if (t.Kind != Kind.End)
            {
                throw new SearchSyntaxException(
                    $"“{t.Text}” at character {t.Position + 1} doesn't fit here.",
                    t.Position,
                    t.Length);
            }

            return node;
        }

        // OR binds loosest.

        private QueryNode ParseOr()
        {
            // Collects the operands between ORs into one flat OrNode rather than nesting them. "a
            // OR b OR c" gives OrNode[a, b, c], spanning from the start of a to the end of c. A
            // lone operand is returned unwrapped.
            var items = new List<QueryNode> { ParseAnd() };
            while (Peek().Is("or"))
            {
                // Operand checks that a usable term follows before ParseAnd runs, so a trailing or
                // doubled OR is reported at the OR itself.
                var op = Next();
                items.Add(Operand(op, ParseAnd));
            }

            return items.Count == 1 ? items[0] : new OrNode([.. items], items[0].Position, Span(items[0], items[^1]).Length);
        }

        private QueryNode ParseAnd()
        {
            // Plain ANDs and + signs append to a flat list, while each NOT or - folds everything
            // collected so far into the left side of an AndNotNode. For "a AND b NOT c AND d" the
            // list goes [a], [a, b], [AndNot(And(a, b), c)] and then [AndNot(...), d], giving
            // And(AndNot(And(a, b), c), d).
            var items = new List<QueryNode> { ParseNear() };

            QueryNode Result() => items.Count == 1 ? items[0] : Wrap(items);

            while (true)
            {
                var t = Peek();
                // A NOT directly followed by w/n or pre/n is left for ParseNear, where it negates
                // the proximity, so that case is excluded here and in the branch below.
                if (t.Is("and") || t.Kind == Kind.Plus)
                {
                    Next();
                    if (t.Kind == Kind.Plus)
                    {
                        // Unlike the AND path, no Operand check is made here. The lexer only
                        // creates a Plus token when a letter, a quote, #, % or an opening bracket
                        // comes next.
                        items.Add(ParseNear());
                    }
                    else if (Peek().Kind == Kind.Minus || (Peek().Is("not") && !Peek(1).IsProximity))
                    {
                        // "a AND NOT b" and "a AND -b" mean the same as "a NOT b": the AND is
                        // absorbed, and the negation applies to everything gathered so far.
                        var op = Next();
                        var negated = Operand(op, ParseNear);
                        var result = Result();
                        // The span runs from the start of the kept side to the end of the negated
                        // term.
                        items = [new AndNotNode(result, negated, result.Position, negated.Position + negated.Length - result.Position)];
                    }
                    else
                    {
                        items.Add(Operand(t, ParseNear));
                    }
                }
                else if (t.Kind == Kind.Minus || (t.Is("not") && !Peek(1).IsProximity))
                {
                    Next();
                    var negated = Operand(t, ParseNear);
                    var result = Result();
                    items = [new AndNotNode(result, negated, result.Position, negated.Position + negated.Length - result.Position)];
                }
                else
                {
                    break;
                }
            }

            return Result();
        }

        private static QueryNode Wrap(List<QueryNode> items)
        {
            var (position, length) = Span(items[0], items[^1]);
            return new AndNode([.. items], position, length);
        }

        // "a W/2 b" and "a pre/2 b"; a NOT right before the connector negates it.
        private QueryNode ParseNear()
        {
            // Proximity is left-associative, so "a w/3 b pre/5 c" becomes Near(Near(a, b, 3), c,
            // 5, in order). Both sides come from ParseUnary, so a proximity binds tighter than AND
            // and OR, and a bracketed group can stand on either side.
            var left = ParseUnary();
            while (true)
            {
                var negated = false;
                var t = Peek();
                // NOT counts as part of the connector only when the very next token is a proximity
                // connector; the node is then built with Exclude set.
                if (t.Is("not") && Peek(1).IsProximity)
                {
                    Next();
                    negated = true;
                    t = Peek();
                }

                if (!t.IsProximity)
                {
                    return left;
                }

                Next();
                var match = t.Proximity;
                // Group 2 holds the digits, which the pattern allows to be empty. Group 1 keeps
                // the connector as typed, which is why the message lower-cases it and the check
                // for pre ignores case.
                if (string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    throw new SearchSyntaxException(
                        $"“{t.Text}” at character {t.Position + 1} needs a number of words, like {match.Groups[1].Value.ToLowerInvariant()}/5.",
                        t.Position,
                        t.Length);
                }

                // Zero, a number above 10000 and one that overflows int all get the same message.
                if (!int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var distance)
                    || distance is < 1 or > 10000)
                {
                    throw new SearchSyntaxException(
                        $"The number in “{t.Text}” at character {t.Position + 1} must be from 1 to 10,000.",
                        t.Position,
                        t.Length);
                }

                var right = Operand(t, ParseUnary);
                var (position, length) = Span(left, right);
                // InOrder is set only for pre/n, and Exclude only when a NOT came just before the
                // connector.
                left = new NearNode(
                    left,
                    right,
                    distance,
                    match.Groups[1].Value.Equals("pre", StringComparison.OrdinalIgnoreCase),
                    negated,
                    position,
                    length);
            }
        }

        private QueryNode ParseUnary()
        {
            // A leading + is dropped and its operand is returned alone. A leading NOT or - becomes
            // an AndNotNode with no left side, whose span starts at the sign. Because the operand
            // is read by ParseUnary again, signs can stack: "NOT NOT a" nests two AndNotNodes.
            var t = Peek();

            if (t.Kind == Kind.Plus)
            {
                Next();
                return Operand(t, ParseUnary);
            }

            if (t.Is("not") || t.Kind == Kind.Minus)
            {
                Next();
                var operand = Operand(t, ParseUnary);
                return new AndNotNode(null, operand, t.Position, operand.Position + operand.Length - t.Position);
            }

            return ParsePrimary();
        }

        /// <summary>
        /// Throws at the operator's own position when the next token cannot start a term. That
        /// covers a closing bracket, the end, or any connector except NOT, which is allowed because
        /// it starts a negated term. The read delegate runs only after this check passes.
        /// </summary>
        private QueryNode Operand(Token op, Func<QueryNode> read)
        {
            var t = Peek();
            if (t.Kind is Kind.Close or Kind.End || (t.IsConnector && !t.Is("not")))
            {
                throw new SearchSyntaxException(
                    $"There's nothing after “{op.Text}” at character {op.Position + 1}. Add a word after it, or take it out.",
                    op.Position,
                    op.Length);
            }

            return read();
        }

        private QueryNode ParsePrimary()
        {
            var t = Peek();
            switch (t.Kind)
            {
                case Kind.Open:
                {
                    // Brackets only group terms: the inner expression is returned as it is, with
                    // no node for the brackets, so its span leaves them out. An empty pair is
                    // reported with length 2 from the opening bracket.
                    Next();
                    if (Peek().Kind == Kind.Close)
                    {
                        throw new SearchSyntaxException(
                            $"The brackets at character {t.Position + 1} have nothing inside them.",
                            t.Position,
                            2);
                    }

                    var inner = ParseOr();
                    var close = Peek();
                    // Anything other than ) here means either two terms met with no connector
                    // between them, as in (a "b"), or the bracket was never closed.
                    if (close.Kind != Kind.Close)
                    {
                        if (close.Kind == Kind.End)
                        {
                            throw new SearchSyntaxException(
                                $"There's an opening bracket “(” at character {t.Position + 1} with no closing bracket “)”.",
                                t.Position);
                        }

                        throw new SearchSyntaxException(
                            $"“{close.Text}” at character {close.Position + 1} doesn't fit here. Did you leave out AND or OR?",
                            close.Position,
                            close.Length);
                    }

                    Next();
                    return inner;
                }

                case Kind.Close:
                    throw new SearchSyntaxException(
                        $"There's a closing bracket “)” at character {t.Position + 1} with no opening bracket before it.",
                        t.Position);

                // Reached, for example, when the text ends right after an opening bracket. The
                // position is the last character, or 0 for empty text.
                case Kind.End:
                    throw new SearchSyntaxException(
                        "The search ends too soon. Add a word at the end.",
                        Math.Max(0, query.Length - 1));

                case Kind.FieldPrefix:
                {
                    Next();
                    var after = Peek();
                    // The term after a prefix may not be a connector of any kind, NOT included,
                    // nor another prefix. So "author:NOT smith" and "author:title:x" are refused
                    // here, at the prefix.
                    if (after.Kind is Kind.Close or Kind.End || after.IsConnector || after.Kind == Kind.FieldPrefix)
                    {
                        throw new SearchSyntaxException(
                            $"There's nothing to look for after “{t.Text}:” at character {t.Position + 1}. Type a word after the colon, like {t.Text}:smith.",
                            t.Position,
                            t.Length);
                    }

                    return FieldTarget(t.Text, t);
                }

                case Kind.Phrase:
                    Next();
                    // A plain quoted phrase followed by contains names a field, so "date filed"
                    // contains (x) works like the unquoted form. A phrase with a slop is never
                    // taken as a field name.
                    if (t.Slop == 0 && Peek().Is("contains"))
                    {
                        return Contains(t.Text, t);
                    }

                    // With a slop, the phrase becomes a chain of proximity nodes; without one, it
                    // must match word for word.
                    return t.Slop > 0 ? NearPhrase(t) : PhraseFrom(t);

                default:
                    // A connector here has no term before it, as in "OR b" or "(AND b)".
                    if (t.IsConnector)
                    {
                        if (t.Is("contains"))
                        {
                            throw new SearchSyntaxException(
                                $"“contains” at character {t.Position + 1} needs a field name before it, like author contains (smith).",
                                t.Position,
                                t.Length);
                        }

                        throw new SearchSyntaxException(
                            $"“{t.Text}” at character {t.Position + 1} needs a word before it.",
                            t.Position,
                            t.Length);
                    }

                    // Catches a bracket range typed without a field. The scan starts at the
                    // current token itself and follows the run of Word tokens. So "[100 TO 500]"
                    // is refused, while a lone "[draft]" falls through and is searched as a word.
                    if (!t.Escaped && t.Text.Length > 1 && t.Text[0] is '[' or '{')
                    {
                        var tail = tokens.Skip(_at).TakeWhile(x => x.Kind == Kind.Word);
                        if (tail.Any(x => x.Text.Equals("TO", StringComparison.OrdinalIgnoreCase)))
                        {
                            throw new SearchSyntaxException(
                                $"The range at character {t.Position + 1} needs a field in front of it, like amount:[100 TO 500].",
                                t.Position,
                                t.Length);
                        }
                    }

                    var words = new List<Token>();
                    // Consecutive words that are not connectors form one term. A connector, a
                    // sign, a bracket, a phrase or a prefix ends the run.
                    while (Peek().Kind == Kind.Word && !Peek().IsConnector)
                    {
                        words.Add(Next());
                    }

                    // No words means the token is a Plus or Minus reached straight from a field
                    // target, which skips ParseUnary, as in "author: -smith".
                    if (words.Count == 0)
                    {
                        throw new SearchSyntaxException(
                            $"“{t.Text}” at character {t.Position + 1} doesn't fit here.",
                            t.Position,
                            t.Length);
                    }

                    // The words before "contains" become the field name, joined with single
                    // spaces, so "date filed contains (x)" searches the field "date filed".
                    if (Peek().Is("contains"))
                    {
                        var containsSpell = string.Join(' ', words.Select(w => w.Text));
                        return Contains(containsSpell, words[0], words[^1]);
                    }

                    if (words.Count == 1)
                    {
                        return WordFrom(words[0]);
                    }

                    // A single word keeps its signs. Several words become a phrase: unescaped
                    // words go through PhraseItem and may be dropped as common words, while
                    // escaped ones are always kept as literal words.
                    var items = new List<QueryNode?>();
                    foreach (var w in words)
                    {
                        items.Add(w.Escaped ? WordFrom(w) : PhraseItem(w.Text, w.Position));
                    }

                    // The phrase spans from the first word's start to the last word's end. "big
                    // deal" starting at offset 4 runs from 4 to 12, a length of 8.
                    return Phrase(items, words[0].Position, words[^1].Position + words[^1].Length - words[0].Position);
            }
        }

        private QueryNode Contains(string field, Token first, Token? last = null)
        {
            // Consumes the contains token, then requires a term after it; NOT is allowed because
            // it starts a negated term. This check does not require brackets, so "author contains
            // smith" parses as well. The field's span starts at first, the first word or phrase of
            // the name.
            var at = Next();
            var after = Peek();
            if (after.Kind is Kind.Close or Kind.End || (after.IsConnector && !after.Is("not")))
            {
                throw new SearchSyntaxException(
                    $"There's nothing after “contains” at character {at.Position + 1}. Put what to look for in brackets, like {field} contains (smith).",
                    at.Position,
                    at.Length);
            }

            return FieldTarget(field, first);
        }

        /// <summary>
        /// What a field searches for: usually an expression, or a range written with ~~
        /// or with brackets.
        /// </summary>
        private QueryNode FieldTarget(string field, Token first)
        {
            // Trimming matters for a quoted phrase used as a field name, whose inner text may have
            // spaces at its edges.
            field = field.Trim();
            var at = Peek();
            if (at.Kind == Kind.Open)
            {
                // Looks ahead without consuming. If the bracket holds only Word tokens and closes,
                // their texts are joined with no spaces and checked for ~~, so "amount contains (1
                // ~~ 100)" becomes the range 1 to 100. Any other bracket content is parsed as an
                // ordinary grouped expression.
                var end = _at + 1;
                while (end < tokens.Count && tokens[end].Kind == Kind.Word)
                {
                    end++;
                }

                if (end < tokens.Count && tokens[end].Kind == Kind.Close && end > _at + 1)
                {
                    var inner = string.Concat(tokens.Skip(_at + 1).Take(end - _at - 1).Select(x => x.Text));
                    if (inner.Contains("~~", StringComparison.Ordinal))
                    {
                        var close = tokens[end];
                        _at = end + 1;
                        // _at jumps past the closing bracket. The range spans from the field's
                        // first token through the bracket, and range errors point at the first
                        // character inside the bracket.
                        return Range(field, inner, first.Position, close.Position + 1 - first.Position, at.Position + 1);
                    }
                }

                var operand = ParsePrimary();
                // ParsePrimary returns the bracket's contents without the brackets, so the end of
                // the span is taken from the last consumed token, the closing bracket.
                return new FieldNode(field, operand, first.Position, Peek(-1).Position + Peek(-1).Length - first.Position);
            }

            // A range in brackets ("year:[2019 TO 2023]").
            if (at.Kind == Kind.Word && !at.Escaped && at.Text.Length > 0 && at.Text[0] is '[' or '{')
            {
                // A field followed by a word starting with [ or { takes the bracket-range path, as
                // in "year:[2019 TO 2023]".
                return BracketRange(field, first);
            }

            // "amount:1~~100" typed as one word is also a range; the whole word is its text.
            if (at.Kind == Kind.Word && at.Text.Contains("~~", StringComparison.Ordinal))
            {
                Next();
                return Range(field, at.Text, first.Position, at.Position + at.Length - first.Position, at.Position);
            }

            // Otherwise the field applies to one primary term. "author:john smith" searches the
            // phrase "john smith" in author, while in "author:smith OR jones" the field covers
            // smith only.
            var operand2 = ParsePrimary();
            return new FieldNode(field, operand2, first.Position, operand2.Position + operand2.Length - first.Position);
        }

        private static RangeNode Range(string field, string text, int position, int length, int at)
        {
            // Exactly two non-blank ends are required, so "1~~2~~3" and "~~5" are refused; each
            // end is trimmed.
            var ends = text.Split("~~");
            if (ends.Length != 2 || ends[0].Trim().Length == 0 || ends[1].Trim().Length == 0)
            {
                throw new SearchSyntaxException(
                    $"The range at character {at + 1} needs a value on each side of ~~, like {field} contains (1~~100).",
                    at,
                    text.Length);
            }

            return new RangeNode(field, ends[0].Trim(), ends[1].Trim(), position, length);
        }

        /// <summary>
        /// A range typed with brackets: "amount:[100 TO 500]" and "amount:{100 TO 500}". A
        /// curly bracket is refused, because ranges always include both ends.
        /// </summary>
        private RangeNode BracketRange(string field, Token first)
        {
            // Gathers words until one ends with ] or }, or until the words run out, and rejoins
            // them with single spaces. "[100 TO 500]" arrives as the three words "[100", "TO" and
            // "500]", which rejoin to "[100 TO 500]".
            var open = Peek();
            var parts = new List<Token>();
            while (Peek().Kind == Kind.Word)
            {
                var part = Next();
                parts.Add(part);
                if (part.Text.EndsWith(']') || part.Text.EndsWith('}'))
                {
                    break;
                }
            }

            // parts is never empty, because FieldTarget only comes here when the current token is
            // a Word.
            var last = parts[^1];
            var length = last.Position + last.Length - open.Position;
            var spelled = string.Join(' ', parts.Select(p => p.Text));
            // An unclosed range is reported over every word consumed for it.
            if (spelled.Length < 2 || !(spelled.EndsWith(']') || spelled.EndsWith('}')))
            {
                throw new SearchSyntaxException(
                    $"The range at character {open.Position + 1} isn't closed. End it with “]”, like {field}:[100 TO 500].",
                    open.Position,
                    length);
            }

            // The pattern needs exactly one non-space token on each side of TO, in any case. So
            // "[100 TO 500]" gives low 100 and high 500, while "[1 2 TO 3]" is refused.
            var guts = RangePattern().Match(spelled[1..^1].Trim());
            if (!guts.Success)
            {
                throw new SearchSyntaxException(
                    $"The range at character {open.Position + 1} needs TO between its two ends, like {field}:[100 TO 500].",
                    open.Position,
                    length);
            }

            var low = guts.Groups[1].Value;
            var high = guts.Groups[2].Value;
            // Curly brackets are checked after the TO pattern, so the message can suggest the same
            // two ends in square brackets.
            if (spelled[0] == '{' || spelled[^1] == '}')
            {
                throw new SearchSyntaxException(
                    $"Ranges always include both ends. Use square brackets: {field}:[{low} TO {high}].",
                    open.Position,
                    length);
            }

            if (low == "*" && high == "*")
            {
                throw new SearchSyntaxException(
                    $"The range at character {open.Position + 1} is open at both ends. Give at least one end.",
                    open.Position,
                    length);
            }

            // "amount:[100 TO *]" asks for everything from 100 up. An open end takes a
            // bound of the same kind as the other end: a date as a date, a number as a
            // number, anything else as text.
            if (low == "*")
            {
                // For "amount:[100 TO *]", OpenEnd looks at 100 to choose the missing high bound.
                // Since both ends as * were refused above, at most one of these replacements runs.
                low = OpenEnd(high, low: true);
            }

            if (high == "*")
            {
                high = OpenEnd(low, low: false);
            }

            // The span starts at the field's first token, not at the opening bracket, and ends
            // after the closing one.
            return new RangeNode(field, low, high, first.Position, last.Position + last.Length - first.Position);
        }

        /// <summary>"budget meeting"~5: the phrase's words, common words left out, each within
        /// the given number of extra words of the one before it.</summary>
        private static QueryNode NearPhrase(Token t)
        {
            // Passing no separators splits on any whitespace and drops empty entries. Each kept
            // word goes through WordFrom, so signs still work inside, and then takes the whole
            // phrase's position and length. Errors from WordFrom therefore point at the opening
            // quote.
            var words = t.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                throw new SearchSyntaxException(
                    $"The quotes at character {t.Position + 1} have nothing between them.",
                    t.Position,
                    t.Length);
            }

            var items = words
                .Where(w => !NoiseWords.Contains(w))
                .Select(w => WordFrom(w, t.Position) with { Position = t.Position, Length = t.Length })
                .ToList();
            if (items.Count == 0)
            {
                throw new SearchSyntaxException(
                    "That phrase is made only of very common words, so it would match almost everything. Add a less common word.",
                    t.Position,
                    t.Length);
            }

            QueryNode node = items[0];
            for (var i = 1; i < items.Count; i++)
            {
                // Words chain left to right at distance slop + 1, unordered and not excluded.
                // "budget meeting"~5 gives Near(budget, meeting, 6), and three words give
                // Near(Near(a, b, d), c, d). A single remaining word comes back alone.
                node = new NearNode(node, items[i], t.Slop + 1, InOrder: false, Exclude: false, t.Position, t.Length);
            }

            return node;
        }

        /// <summary>
        /// Quoted text: a phrase the record has to carry, word for word.
        /// </summary>
        private QueryNode PhraseFrom(Token t)
        {
            // Walks the phrase text by hand so that each word keeps its absolute offset. The
            // opening quote sits at t.Position, so a word starting at index start of the inner
            // text is at t.Position + 1 + start. For a phrase starting at 10, "big  deal" puts big
            // at 11 and deal at 16.
            var text = t.Text;
            var parts = new List<QueryNode?>();
            var position = 0;
            while (position < text.Length)
            {
                if (char.IsWhiteSpace(text[position]))
                {
                    position++;
                    continue;
                }

                var start = position;
                while (position < text.Length && !char.IsWhiteSpace(text[position]))
                {
                    position++;
                }

                parts.Add(PhraseItem(text[start..position], t.Position + 1 + start));
            }

            if (parts.Count == 0)
            {
                throw new SearchSyntaxException(
                    $"The quotes at character {t.Position + 1} have nothing between them.",
                    t.Position,
                    t.Length);
            }

            return Phrase(parts, t.Position, t.Length);
        }

        /// <summary>
        /// Makes the phrase from its parts. Common words at either end are dropped; inside
        /// the phrase their places stay empty.
        /// </summary>
        private static QueryNode Phrase(List<QueryNode?> items, int position, int length)
        {
            // A null item marks a dropped common word. Nulls at either end are removed and inner
            // ones stay as gaps, so [null, a, null, b, null] becomes [a, null, b]. A single
            // remaining item is returned on its own, not as a PhraseNode.
            while (items.Count > 0 && items[0] is null)
            {
                items.RemoveAt(0);
            }

            while (items.Count > 0 && items[^1] is null)
            {
                items.RemoveAt(items.Count - 1);
            }

            if (items.Count == 0)
            {
                throw new SearchSyntaxException(
                    "That phrase is made only of very common words, so it would match almost everything. Add a less common word.",
                    position,
                    length);
            }

            return items.Count == 1 ? items[0]! : new PhraseNode([.. items], position, length);
        }

        /// <summary>A word inside a phrase, common words dropped.</summary>
        private static QueryNode? PhraseItem(string text, int position) =>
            NoiseWords.Contains(text) ? null : WordFrom(text, position);
    }

    /// <summary>A word token; an escaped one is taken as it is, with no signs read.</summary>
    private static QueryNode WordFrom(Token t) =>
        t.Escaped ? new WordNode(t.Text, t.Position, t.Length) : WordFrom(t.Text, t.Position);

    /// <summary>
    /// Reads one word with its signs: # sounds like, a trailing ~ word forms, % fuzzy
    /// spelling, * and ? wildcards.
    /// </summary>
    internal static QueryNode WordFrom(string text, int position)
    {
        // The length is taken before any trimming, so error highlights and the node's span cover
        // the whole word as typed, boost included.
        var length = text.Length;

        // A boost ("^2") at the end of the word is dropped.
        var boost = BoostPattern().Match(text);
        // Index > 0 keeps a word that is nothing but a boost, such as "^2", from being emptied;
        // such a word is kept whole.
        if (boost.Success && boost.Index > 0)
        {
            text = text[..boost.Index];
        }

        // "~~" belongs to ranges. A ~ followed by a number is refused, with a
        // suggestion to use % instead.
        if (!text.Contains("~~", StringComparison.Ordinal))
        {
            // For "appl~1" the stem is "appl", and the suggestion puts % after the first two
            // letters, giving "ap%pl". A stem of two letters or fewer gets % in front, so "ab~2"
            // suggests "%ab". A leading # is trimmed from the suggestion.
            var number = TildeNumberPattern().Match(text);
            if (number.Success && number.Index > 0)
            {
                var stem = text[..number.Index].TrimStart('#');

                var sign = stem.Length <= 2 ? "%" + stem : stem[..2] + "%" + stem[2..];
                throw new SearchSyntaxException(
                    $"In “{text}” at character {position + 1}, ~ finds every form of a word (apply~ finds applies and applied) and takes no number. "
                    + $"For close spellings use % instead: each % lets one letter differ, like {sign}.",
                    position,
                    length);
            }
        }

        // Only a # at the very start counts as sounds-like, and only a single ~ at the very end
        // counts as word forms. "apply~~" is not a stem, because it ends in a range marker.
        var phonic = text.StartsWith('#');
        var core = phonic ? text[1..] : text;
        var stemmed = core.EndsWith('~') && !core.EndsWith("~~", StringComparison.Ordinal);
        if (stemmed)
        {
            core = core[..^1];
        }

        var fuzzy = core.Contains('%');
        var wild = core.IndexOfAny(['*', '?']) >= 0;

        // These checks run in order, so a word that breaks several rules reports only the first: a
        // ~~ before a stray ~, and a stray ~ before a stray #.
        if (core.Contains("~~", StringComparison.Ordinal))
        {
            throw new SearchSyntaxException(
                $"A range (~~) at character {position + 1} only works on a field, like amount contains (1~~100).",
                position,
                length);
        }

        if (core.Contains('~'))
        {
            throw new SearchSyntaxException(
                $"In “{text}” at character {position + 1}, put ~ at the end of the word to find its other forms, like apply~.",
                position,
                length);
        }

        if (core.Contains('#'))
        {
            throw new SearchSyntaxException(
                $"In “{text}” at character {position + 1}, put # at the start of the word to find words that sound like it, like #smith.",
                position,
                length);
        }

        // Two or more signs are refused together, and Describe names each one. "#smi*" mixes
        // sounds-like (#) and wildcards (* or ?).
        if (((phonic ? 1 : 0) + (stemmed ? 1 : 0) + (fuzzy ? 1 : 0) + (wild ? 1 : 0)) > 1)
        {
            throw new SearchSyntaxException(
                $"“{text}” at character {position + 1} mixes {Describe(phonic, stemmed, fuzzy, wild)}. Use one of them on a word.",
                position,
                length);
        }

        // A term made only of signs, such as "#" or "*", is refused with an example for the sign
        // used. This runs after the mix check, so "#*" reports the mix first.
        if (core.Count(char.IsLetterOrDigit) == 0)
        {
            throw new SearchSyntaxException(
                phonic || stemmed || fuzzy || wild
                    ? $"“{text}” at character {position + 1} needs some letters, like {(phonic ? "#smith" : stemmed ? "apply~" : fuzzy ? "ba%nana" : "appl*")}."
                    : $"“{text}” at character {position + 1} has no letters or numbers to look for.",
                position,
                length);
        }

        // Signed forms pass their core through SearchAnalyzer.Normalize. A plain word keeps its
        // text as typed, with only a boost removed.
        if (phonic)
        {
            return new PhonicNode(SearchAnalyzer.Normalize(core), position, length);
        }

        if (stemmed)
        {
            return new StemNode(SearchAnalyzer.Normalize(core), position, length);
        }

        if (fuzzy)
        {
            // "sp%ell": each % lets one letter differ, so a misspelled name still finds the record.
            var first = core.IndexOf('%');
            // first is the index of the first % before the signs are removed, and count is the
            // number of % signs. "sp%ell" gives Normalize("spell") with first 2 and count 1. More
            // than nine % signs are refused.
            var count = core.Count(c => c == '%');
            if (count > 9)
            {
                throw new SearchSyntaxException(
                    $"“{text}” at character {position + 1} has too many % signs; use up to 9.",
                    position,
                    length);
            }

            return new FuzzyNode(SearchAnalyzer.Normalize(core.Replace("%", "")), first, count, position, length);
        }

        if (wild)
        {
            // A word with * or ?: "eli*", "sm?th".
            return new WildcardNode(SearchAnalyzer.Normalize(core), position, length);
        }

        return new WordNode(core, position, length);
    }

    #endregion

    #region Helpers

    /// <summary>The bound an open end tells a range to go out to.</summary>
    internal static string OpenEnd(string other, bool low) => QueryCompiler.Date(other) is { }
        ? low ? "0001-01-01" : "9999-12-31"
        : QueryCompiler.Number(other) is not null ? low ? "-1e300" : "1e300"
            : low ? "\u0001" : "\uffff";

    /// <summary>
    /// Names each sign that is set, in a fixed order joined with " and ", for the mixed-signs
    /// message.
    /// </summary>
    private static string Describe(bool phonic, bool stem, bool fuzzy, bool wild)
    {
        var parts = new List<string>();
        if (phonic)
        {
            parts.Add("sounds-like (#)");
        }

        if (stem)
        {
            parts.Add("word forms (~)");
        }

        if (fuzzy)
        {
            parts.Add("fuzzy spelling (%)");
        }

        if (wild)
        {
            parts.Add("wildcards (* or ?)");
        }

        return string.Join(" and ", parts);
    }

    /// <summary>The two ends of a bracket range, "100 TO 500".</summary>
    [GeneratedRegex(@"^(\S+)\s+TO\s+(\S+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RangePattern();

    /// <summary>A boost such as "^2" or "^0.5" at the end of a word.</summary>
    [GeneratedRegex(@"\^\d+(\.\d+)?$")]
    private static partial Regex BoostPattern();

    /// <summary>
    /// A word ending in ~ and a number ("appl~1").
    /// </summary>
    [GeneratedRegex(@"~[\d.]+$")]
    private static partial Regex TildeNumberPattern();

    /// <summary>
    /// Callers pass the leftmost node first, so the length runs from the start of a to the end of
    /// b.
    /// </summary>
    private static (int Position, int Length) Span(QueryNode a, QueryNode b) =>
        (a.Position, b.Position + b.Length - a.Position);

    #endregion
}
