/*
 * Keeps an in-memory store of entries addressed by path and reports changes to subscribers through
 * a work queue. Callers turn strings into Path objects, which normalize the text into a rooted
 * root string plus an optional attribute name, vector index, glob pattern or where clause. The
 * protected indexer, Add, Remove and Contains then either look the root up in the items Hashtable
 * or scan all entries with the Path ^ Entry match. Each mutation builds SubscriptionEventArgs and
 * enqueues them on notifQ for subscribers whose CanNotify accepts the entry; the queue's
 * ItemQueued handler invokes them. Import and Adopt merge batches of entries, and SerializedObject
 * with ISerializedObjectAware wraps values and vector elements as separate byte arrays before
 * serialization and unwraps them afterwards.
 */
using System;

using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.IO;

using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRel.Networking.Internals {
    /// <summary>
    /// Abstract base holding entries in a Hashtable keyed by normalized path root. Derived classes
    /// reach the store through the protected members, and the subscriber list through
    /// ISubscribable.UpdateSubscription. The lock on items.SyncRoot is the main lock for entry
    /// changes.
    /// </summary>
    public abstract class Dictionary : Component, ISubscribable
    {
        /// <summary>
        /// Reserved attribute keys. Each starts with a dot because Path parsing treats the last dot
        /// in the final segment as the attribute separator and keeps that dot in AttributeName.
        /// FindTransients reads Transient as a Guid, Entry synthesizes Sender from its sender
        /// field, and IEntry.NoStore reads NoStore as a bool.
        /// </summary>
        public abstract class AttributeNames
        {
            public const string Transient = ".transient";
            public const string Sender = ".sender";
            public const string NoStore = ".nostore";

            /// <summary>
            /// The protected constructor on an abstract class prevents instances while still
            /// letting subclasses extend the set of names.
            /// </summary>
            protected AttributeNames() { }
        }

        /// <summary>
        /// Holds an object as a byte array made by ComAwareBinaryFormatter, so that it can travel
        /// inside a serialized Entry or Vector and be rebuilt later. When the bytes can't be
        /// deserialized, the wrapper itself stands in for the value.
        /// </summary>
        [Serializable] public class SerializedObject
        {
            /// <summary>
            /// Null stands for a wrapped null object. The field is readonly, so the bytes are fixed
            /// once the constructor finishes, and a re-wrap reuses the same array.
            /// </summary>
            private readonly byte[] data;
            public SerializedObject(ComAwareBinaryFormatter fmt, object obj)
            {
                // A null object is stored as null data without calling the formatter, and
                // GetObject turns it back into null.
                if (null == obj)
                    data = null;
                else
                {
                    Type t = obj.GetType();
                    // The check is on the exact type. Wrapping an existing wrapper reuses its
                    // bytes instead of serializing the wrapper, so a value wrapped twice still
                    // comes back in a single GetObject call.
                    if (typeof(SerializedObject) == t)
                        data = (obj as SerializedObject).data;
                    else
                    {
                        // Entries and Vectors first produce a copy whose contents are wrapped one
                        // by one. Each element then deserializes on its own, and a failing element
                        // doesn't stop the others from being restored.
                        ISerializedObjectAware ao = obj as ISerializedObjectAware;
                        if (null != ao)
                            obj = ao.GetNetworkSafeContents(fmt);

                        data = fmt.Serialize(obj);
                    }
                }
            }

            /// <summary>
            /// Reverses the constructor: deserializes the bytes and then lets the result unwrap its
            /// own nested wrappers.
            /// </summary>
            public object GetObject(ComAwareBinaryFormatter fmt)
            {
                if (null == data)
                    return null;
                else
                {
                    try
                    {
                        object rc = fmt.Deserialize(data);
                        // Without this step, a restored Entry or Vector would still hold
                        // SerializedObject wrappers instead of its real values and elements.
                        if (rc is ISerializedObjectAware)
                            (rc as ISerializedObjectAware).RevertToUnsafeContents(fmt);
                        return rc;
                    }
                    catch (Exception) {
                        // Any deserialization failure returns the wrapper itself. The caller gets
                        // an object whose ToString shows a byte preview instead of an exception,
                        // and Vector or Entry keep that wrapper in place of the lost value.
                        return this;
                    }
                }
            }

            /// <summary>
            /// Produces a readable preview of the raw bytes for values that could not be restored.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Unserializable object data: ");
                // Shows at most 30 bytes, printing ASCII 32 to 126 as characters and any other
                // byte as '.'. For 45 bytes this gives 30 preview characters followed by " + 15
                // bytes".
                for (int i = 0; i < data.Length && i < 30; i++)
                    if (data[i] >= 32 && data[i] <= 126)
                        sb.Append((char)data[i]);
                    else
                        sb.Append('.');
                if (data.Length > 30)
                    sb.Append(String.Format(" + {0} bytes", data.Length - 30));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Parsed form of a path string: a normalized root, at most one of an attribute name or a
        /// vector index, a pattern flag, and an optional where clause. Equality and hashing
        /// consider only the root and the clause.
        /// </summary>
        [Serializable] public class Path
        {
            /// <summary>
            /// Includes its leading dot, for example ".color", so ToString can append it directly
            /// to the root.
            /// </summary>
            private string attributeName;
            private bool hasAttributeName;
            private bool hasIndex;
            /// <summary>
            /// Holds zero or more after parsing: the parser keeps only digits and clamps negatives
            /// to zero.
            /// </summary>
            private int index;
            /// <summary>
            /// Set for "#-n" forms; Vector then counts n back from Count instead of forward from
            /// zero.
            /// </summary>
            private bool indexedFromEnd;
            /// <summary>
            /// Set by '*', '?', '^', '&amp;', a trailing '+', or a where clause. It decides whether
            /// lookups use a direct Hashtable key or a scan with InternalMatch.
            /// </summary>
            private bool isPattern;
            /// <summary>
            /// Normalized text starting with '/', or empty when the input was null or empty. It is
            /// also the key under which the entry is stored.
            /// </summary>
            private string root;

            private WhereClause whereClause;

            /// <summary>
            /// Filter written after '|' in a path, such as "|.owner is not null". It is evaluated
            /// against each entry that already matched the glob part of the root.
            /// </summary>
            [Serializable] private class WhereClause : ICloneable
            {
                /// <summary>
                /// The low two bits are modifiers, Negate and Exact, removed with FlagMask. The
                /// rest are comparison kinds spaced by 4, so kind plus modifiers gives a unique
                /// int, and op minus IsDefined indexes Formats.
                /// </summary>
                [Serializable] [Flags] private enum ComparisonStyle
                {
                    Negate              = 0x00000001,
                    Exact               = 0x00000002,
                    FlagMask            = 0x00000003,
                    IsDefined           = 0x00000004,
                    IsNull              = 0x00000008,
                    ContainsSubstring   = 0x0000000C,
                    IsEmptyVector       = 0x00000010,
                    IsType              = 0x00000014,
                    IsStringLiteral     = 0x00000018,
                    IsLike              = 0x0000001C,
                    StartsWith          = 0x00000020,
                    EndsWith            = 0x00000024,
                    IsNumeric           = 0x00000028,
                    IsGuid              = 0x0000002C,
                }

                /// <summary>
                /// Runtime types accepted as numeric without parsing. The check compares exact
                /// types, so any other type, such as a boxed sbyte, falls through to parsing its
                /// string form as a decimal.
                /// </summary>
                private static readonly Type[] NumericTypes = new Type[] { typeof(int), typeof(float), typeof(double), typeof(decimal), typeof(char), typeof(byte), typeof(short), typeof(long), typeof(uint), typeof(ulong), typeof(ushort) };
                /// <summary>
                /// Accepts '|', then "value" or a dotted attribute name, then either "is" or "is
                /// not" followed by a keyword, a backticked literal or a dotted identifier, or one
                /// of the string operators followed by a backticked literal. Case doesn't matter,
                /// and whitespace between words may be any length.
                /// </summary>
                private static readonly Regex ParseRegex = new Regex(@"^\s*\|\s*(?<lhs>value|\.\w+)\s+(?<statement>(?<op>is\s+not|is)\s+(?<rhs>defined|null|empty\s+vector|numeric|guid|`[^`]*`|\w+(\.\w+)*)|(?<op>is\s+exactly\s+like|is\s+not\s+exactly\s+like|is\s+exactly|is\s+not\s+exactly|is\s+like|is\s+not\s+like|ends\s+with|does\s+not\s+end\s+with|ends\s+exactly\s+with|does\s+not\s+end\s+exactly\s+with|starts\s+with|does\s+not\s+start\s+with|starts\s+exactly\s+with|does\s+not\s+start\s+exactly\s+with|contains\s+exact\s+substring|does\s+not\s+contain\s+exact\s+substring|contains\s+substring|does\s+not\s+contain\s+substring)\s+(?<rhs>`[^`]*`))\s*$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled);
                /// <summary>
                /// Indexed by op minus IsDefined; null slots are combinations the parser never
                /// builds, such as Exact without a string kind. For example, "is not exactly" gives
                /// op 24|2|1 = 27, which selects index 23, "is not exactly `{0}`".
                /// </summary>
                private static readonly string[] Formats = new string[] {
                                                                    "is defined", //0
                                                                    "is not defined",
                                                                    null,
                                                                    null,
                                                                    "is null",
                                                                    "is not null", //5
                                                                    null,
                                                                    null,
                                                                    "contains substring `{0}`",
                                                                    "does not contain substring `{0}`",
                                                                    "contains exact substring `{0}`", //10
                                                                    "does not contain exact substring `{0}`",
                                                                    "is empty vector",
                                                                    "is not empty vector",
                                                                    null,
                                                                    null, //15
                                                                    "is {0}",
                                                                    "is not {0}",
                                                                    null,
                                                                    null,
                                                                    "is `{0}`", //20
                                                                    "is not `{0}`",
                                                                    "is exactly `{0}`",
                                                                    "is not exactly `{0}`",
                                                                    "is like `{0}`",
                                                                    "is not like `{0}`", //25
                                                                    "is exactly like `{0}`",
                                                                    "is not exactly like `{0}`",
                                                                    "starts with `{0}`",
                                                                    "does not start with `{0}`",
                                                                    "starts exactly with `{0}`", //30
                                                                    "does not start exactly with `{0}`",
                                                                    "ends with `{0}`",
                                                                    "does not end with `{0}`",
                                                                    "ends exactly with `{0}`",
                                                                    "does not end exactly with `{0}`", //35
                                                                    "is numeric",
                                                                    "is not numeric",
                                                                    null,
                                                                    null,
                                                                    "is guid", //40
                                                                    "is not guid",
                                                                    null,
                                                                    null
                                                                };

                /// <summary>
                /// True when the clause tests an attribute; false when it tests the entry's value.
                /// </summary>
                private bool attr;
                /// <summary>
                /// Lowercased attribute name including its dot, or empty for "value". Lowercase
                /// matters because DefinesAttribute compares ".sender" with exact case.
                /// </summary>
                private string lhs;
                /// <summary>
                /// Kind bits combined with Negate and Exact; see ComparisonStyle.
                /// </summary>
                private int op;
                /// <summary>
                /// Literal text without its backticks, or a type name for IsType clauses; empty for
                /// keyword tests.
                /// </summary>
                private string rhs;
                /// <summary>
                /// Compiled only for "like" clauses; null otherwise.
                /// </summary>
                private Regex rx;
                /// <summary>
                /// Resolved only for IsType clauses. It stays null when the name doesn't resolve,
                /// so a positive type test is then false for every value.
                /// </summary>
                private Type type;

                /// <summary>
                /// Parses the clause starting at index in s. Input the grammar rejects raises
                /// ArgumentException, which propagates out of the Path constructor.
                /// </summary>
                public WhereClause(string s, int index)
                {
                    Match m = ParseRegex.Match(s, index);
                    if (!m.Success)
                        throw new ArgumentException(s + " is not a valid clause for a pattern.");

                    string l = m.Groups["lhs"].Value.ToLower();
                    StringBuilder sb = new StringBuilder();
                    string n = m.Groups["op"].Value;
                    int i;
                    // Collapses each whitespace run in the operator to one space and lowercases
                    // the rest, so "IS   NOT  LIKE" becomes "is not like" for the switch. The --i
                    // undoes the overshoot before the for loop's own increment.
                    for (i = 0; i < n.Length; i++)
                        if (Char.IsWhiteSpace(n[i]))
                        {
                            sb.Append(' ');
                            while (i < n.Length && Char.IsWhiteSpace(n[i]))
                                i++;
                            --i;
                        }
                        else
                            sb.Append(Char.ToLower(n[i]));

                    n = sb.ToString();

                    string ri = m.Groups["rhs"].Success ? m.Groups["rhs"].Value : String.Empty;

                    // "value" compares against the entry's value; any other left side names an
                    // attribute.
                    if (l == "value")
                    {
                        attr = false;
                        lhs = String.Empty;
                    }
                    else
                    {
                        attr = true;
                        lhs = l;
                    }
                    op = 0;
                    rx = null;
                    rhs = String.Empty;

                    // Negated and exact variants OR in their modifier bit and jump with goto case
                    // to the base form, which adds the kind bit and strips the backticks. Example:
                    // "does not start exactly with `Ab`" sets Negate, then Exact, then StartsWith,
                    // giving op 35 and rhs "Ab".
                    switch (n)
                    {
                        case "is":
                            // Lowercased here, so "IS NULL" works; any other text is a backticked
                            // literal or a type name.
                            switch (ri.ToLower())
                            {
                                case "defined":
                                    op |= (int)ComparisonStyle.IsDefined;
                                    break;
                                case "null":
                                    op |= (int)ComparisonStyle.IsNull;
                                    break;
                                case "empty vector":
                                    op |= (int)ComparisonStyle.IsEmptyVector;
                                    break;
                                case "numeric":
                                    op |= (int)ComparisonStyle.IsNumeric;
                                    break;
                                case "guid":
                                    op |= (int)ComparisonStyle.IsGuid;
                                    break;
                                default:
                                    // A backtick means a string comparison against the literal.
                                    // Otherwise the dotted identifier is resolved as a type name,
                                    // ignoring case and without throwing.
                                    if ('`' == ri[0])
                                    {
                                        op |= (int)ComparisonStyle.IsStringLiteral;
                                        rhs = ri.Substring(1, ri.Length - 2);
                                    }
                                    else
                                    {
                                        op |= (int)ComparisonStyle.IsType;
                                        rhs = ri;
                                        type = Type.GetType(rhs, false, true);
                                    }
                                    break;
                            }
                            break;
                        case "is exactly":
                            op |= (int)(ComparisonStyle.IsStringLiteral | ComparisonStyle.Exact);
                            // The grammar guarantees the right side of these operators is wrapped
                            // in backticks, so Substring(1, Length - 2) removes exactly those two
                            // characters.
                            rhs = ri.Substring(1, ri.Length - 2);
                            break;
                        case "ends with":
                            op |= (int)ComparisonStyle.EndsWith;
                            rhs = ri.Substring(1, ri.Length - 2);
                            break;
                        case "starts with":
                            op |= (int)ComparisonStyle.StartsWith;
                            rhs = ri.Substring(1, ri.Length - 2);
                            break;
                        case "contains substring":
                            op |= (int)ComparisonStyle.ContainsSubstring;
                            rhs = ri.Substring(1, ri.Length - 2);
                            break;
                        case "is like":
                            op |= (int)ComparisonStyle.IsLike;
                            rhs = ri.Substring(1, ri.Length - 2);
                            // The regex is built once per clause. It ignores case unless Exact was
                            // already ORed in by "is exactly like" before the jump here, so the
                            // order of the bit operations matters.
                            rx = new Regex(rhs, (0 == (op & (int)ComparisonStyle.Exact)) ? RegexOptions.IgnoreCase : RegexOptions.None);
                            break;
                        case "is not":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "is";
                        case "is not exactly":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "is exactly";
                        case "is exactly like":
                            op |= (int)ComparisonStyle.Exact;
                            goto case "is like";
                        case "is not exactly like":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "is exactly like";
                        case "is not like":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "is like";
                        case "does not end with":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "ends with";
                        case "ends exactly with":
                            op |= (int)ComparisonStyle.Exact;
                            goto case "ends with";
                        case "does not end exactly with":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "ends exactly with";
                        case "starts exactly with":
                            op |= (int)ComparisonStyle.Exact;
                            goto case "starts with";
                        case "does not start exactly with":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "starts exactly with";
                        case "does not start with":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "starts with";
                        case "does not contain substring":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "contains substring";
                        case "contains exact substring":
                            op |= (int)ComparisonStyle.Exact;
                            goto case "contains substring";
                        case "does not contain exact substring":
                            op |= (int)ComparisonStyle.Negate;
                            goto case "contains exact substring";
                    }
                }

                /// <summary>
                /// Two clauses are equal when op matches, the attribute names match ignoring case,
                /// and the right sides match, ignoring case unless Exact is set. The compiled regex
                /// and resolved type are not compared because both derive from rhs.
                /// </summary>
                public override bool Equals(object obj)
                {
                    WhereClause wc = obj as WhereClause;

                    if (Object.ReferenceEquals(null, wc))
                        return false;

                    return
                        op == wc.op &&
                        0 == String.Compare(lhs, wc.lhs, true) &&
                        0 == String.Compare(rhs, wc.rhs, 0 == (op & (int)ComparisonStyle.Exact));
                }

                /// <summary>
                /// Lowercases both strings, so clauses that Equals treats as equal even when case
                /// differs produce the same hash.
                /// </summary>
                public override int GetHashCode()
                {
                    return op + lhs.ToLower().GetHashCode() - rhs.ToLower().GetHashCode();
                }

                /// <summary>
                /// Null-aware so Path equality can compare clauses that may be null: two nulls are
                /// equal, and null versus a clause is unequal.
                /// </summary>
                public static bool operator !=(WhereClause a, WhereClause b)
                {
                    if (Object.ReferenceEquals(null, a))
                        if (Object.ReferenceEquals(null, b))
                            return false;
                        else
                            return true;
                    else
                        return !a.Equals(b);
                }

                public static bool operator ==(WhereClause a, WhereClause b)
                {
                    if (Object.ReferenceEquals(null, a))
                        if (Object.ReferenceEquals(null, b))
                            return true;
                        else
                            return false;
                    else
                        return a.Equals(b);
                }

                /// <summary>
                /// Picks the value to test, runs the comparison selected by the kind bits, then
                /// applies Negate. An entry with no clause never reaches here; Path ^ Entry skips
                /// evaluation when whereClause is null.
                /// </summary>
                public bool Evaluate(Entry e)
                {
                    bool rc;

                    // If we're supposed to look at a specific attribute, get its
                    // value (null where it is not defined).  If not, get the value of the entry itself.
                    object o = attr ? (e.DefinesAttribute(lhs) ? e.Attributes[lhs] : null) : e.Value;

                    // A missing attribute or null value becomes empty text, so string tests treat
                    // it as "". For example, "is ``" is true for an undefined attribute.
                    string s = null != o ? o.ToString() : String.Empty;

                    // Compare the object to the type (if any), exactness (if any), exact
                    // value (if any) and negation, if necessary.
                    switch ((ComparisonStyle)(op & ~(int)ComparisonStyle.FlagMask))
                    {
                        // Always true for "value". For an attribute it checks presence, and
                        // ".sender" counts as defined on every entry.
                        case ComparisonStyle.IsDefined:
                            rc = attr ? e.DefinesAttribute(lhs) : true;
                            break;
                        // An undefined attribute also counts as null, because o was set to null
                        // above.
                        case ComparisonStyle.IsNull:
                            rc = Object.ReferenceEquals(null, o);
                            break;
                        // True only for a Vector with no elements; any other value, including
                        // null, is false.
                        case ComparisonStyle.IsEmptyVector:
                            Vector v = o as Vector;
                            rc = null != v && 0 == v.Count;
                            break;
                        // Accepts a boxed Guid, or any value whose string form the Guid
                        // constructor can parse.
                        case ComparisonStyle.IsGuid:
                            if (Object.ReferenceEquals(null, o))
                                rc = false;
                            else
                                if (o is Guid)
                                rc = true;
                            else
                            {
                                try
                                {
                                    Guid g = new Guid(o.ToString());
                                    rc = true;
                                }
                                catch (Exception)
                                {
                                    rc = false;
                                }
                            }
                            break;
                        // Accepts a value whose exact type is in NumericTypes, or whose string
                        // form parses as a decimal, such as the string "12.5".
                        case ComparisonStyle.IsNumeric:
                            if (Object.ReferenceEquals(null, o))
                                rc = false;
                            else
                            {
                                Type to = o.GetType();
                                rc = false;
                                for (int i = 0; i < NumericTypes.Length; i++)
                                    if (Object.ReferenceEquals(to, NumericTypes[i]))
                                    {
                                        rc = true;
                                        break;
                                    }

                                if (!rc)
                                {
                                    try
                                    {
                                        decimal t = Decimal.Parse(o.ToString());
                                        rc = true;
                                    }
                                    catch (FormatException)
                                    {
                                        rc = false;
                                    }
                                }
                            }
                            break;
                        // Requires an exact runtime type match; a derived or interface type does
                        // not count.
                        case ComparisonStyle.IsType:
                            rc = (null != o && Object.ReferenceEquals(o.GetType(), type));
                            break;
                        // Compares the whole string, ignoring case unless Exact is set.
                        case ComparisonStyle.IsStringLiteral:
                            rc = (0 == String.Compare(s, rhs, 0 == (op & (int)ComparisonStyle.Exact)));
                            break;
                        // IsMatch succeeds on a match anywhere in the string unless the pattern
                        // itself is anchored.
                        case ComparisonStyle.IsLike:
                            rc = rx.IsMatch(s);
                            break;
                        case ComparisonStyle.StartsWith:
                            // Compares only the first rhs.Length characters of s with rhs.
                            rc = (0 == String.Compare(s, 0, rhs, 0, rhs.Length, 0 == (op & (int)ComparisonStyle.Exact)));
                            break;
                        case ComparisonStyle.EndsWith:
                            // The length check comes first so the start offset s.Length -
                            // rhs.Length can't go negative.
                            rc = (s.Length >= rhs.Length && 0 == String.Compare(s, s.Length - rhs.Length, rhs, 0, rhs.Length, 0 == (op & (int)ComparisonStyle.Exact)));
                            break;
                        case ComparisonStyle.ContainsSubstring:
                            // The exact form uses IndexOf as is; the other form lowercases both
                            // sides before searching.
                            if (0 != (op & (int)ComparisonStyle.Exact))
                                rc = (-1 != s.IndexOf(rhs));
                            else
                                rc = (-1 != s.ToLower().IndexOf(rhs.ToLower()));
                            break;
                        default:
                            rc = true;
                            break;
                    }

                    // If we're supposed to be negating the result, do so.
                    if (0 != (op & (int)ComparisonStyle.Negate))
                        rc = !rc;

                    // Return the value of the evaluation.
                    return rc;
                }

                /// <summary>
                /// Rebuilds clause text from Formats, printing a type name bare and other literals
                /// in backticks, which is the grammar ParseRegex accepts after a '|'.
                /// </summary>
                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();
                    if (!attr)
                        sb.Append("value ");
                    else
                    {
                        sb.Append(lhs);
                        sb.Append(' ');
                    }
                    sb.Append(String.Format(Formats[op - (int)ComparisonStyle.IsDefined], rhs));

                    return sb.ToString();
                }

                #region ICloneable Implementation
                /// <summary>
                /// Used only by Clone, which overwrites every field.
                /// </summary>
                private WhereClause()
                {
                    attr = false;
                    lhs = String.Empty;
                    op = 0;
                    rhs = String.Empty;
                    rx = null;
                    type = null;
                }

                /// <summary>
                /// Copies the fields one by one; the clone refers to the same Regex and Type
                /// objects as the original.
                /// </summary>
                public object Clone()
                {
                    WhereClause rc = new WhereClause();

                    rc.attr = attr;
                    rc.lhs = lhs;
                    rc.op = op;
                    rc.rhs = rhs;
                    rc.rx = rx;
                    rc.type = type;

                    return rc;
                }
                #endregion
            }

            /// <summary>
            /// Recursive glob match of pat[patIndex..patLen) against path[pathIndex..pathLen). Both
            /// strings are expected in the normalized form Path produces, with matching backticks.
            /// It returns true only when both the pattern and the path are fully consumed.
            /// </summary>
            private static bool InternalMatch(string pat, int patIndex, int patLen, string path, int pathIndex, int pathLen)
            {
                int i;
                bool exact = false;

                while (patIndex < patLen)
                {
                    // A backtick in the pattern must meet a backtick at the same point in the
                    // path. It toggles literal mode, in which wildcard characters compare as plain
                    // characters.
                    if ('`' == pat[patIndex])
                    {
                        if (pathIndex >= pathLen || '`' != path[pathIndex])
                            return false;

                        ++patIndex;
                        ++pathIndex;

                        exact = !exact;
                    }
                    else if (exact)
                    {
                        if (pathIndex >= pathLen || pat[patIndex] != path[pathIndex])
                            return false;

                        ++patIndex;
                        ++pathIndex;
                    }
                    else if ('*' == pat[patIndex])
                    {
                        // '*' matches any run of characters, including '/'. At the end of the
                        // pattern it accepts the rest of the path. Otherwise the rest of the
                        // pattern is tried at each later position, shortest first; if none
                        // succeeds, the loop continues with the path consumed and tries the rest
                        // against the empty remainder.
                        ++patIndex;
                        if (patIndex == patLen)
                            return true;

                        for (; pathIndex < pathLen; ++pathIndex)
                            if (InternalMatch(pat, patIndex, patLen, path, pathIndex, pathLen))
                                return true;
                    }
                    else if ('+' == pat[patIndex])
                    {
                        // '+' appears only at the end of a parsed pattern. It matches when the
                        // path ends or continues with '/', so "/a/b+" matches "/a/b" and "/a/b/c"
                        // but not "/a/bc".
                        ++patIndex;

                        return (pathIndex == pathLen || ('/' == path[pathIndex]));
                    }
                    else if ('?' == pat[patIndex])
                    {
                        // '?' consumes one segment of zero or more non-slash characters. The next
                        // pattern character must then equal the path character at that point,
                        // which is '/' or the end. Example: "/a/?/c" matches "/a/xyz/c".
                        ++patIndex;
                        for (; pathIndex < pathLen && '/' != path[pathIndex]; ++pathIndex) ;

                        if (patIndex < patLen || pathIndex < pathLen)
                            if (patIndex >= patLen || pathIndex >= pathLen || pat[patIndex] != path[pathIndex])
                                return false;
                    }
                    else if ('&' == pat[patIndex])
                    {
                        // '&' requires a GUID in 8-4-4-4-12 form: hex digits of either case
                        // separated by dashes.
                        ++patIndex;
                        for (i = 0; i < 8; i++, ++pathIndex)
                            if (pathIndex >= pathLen || ('0' > path[pathIndex] || '9' < path[pathIndex]) && ('a' > path[pathIndex] || 'f' < path[pathIndex]) && ('A' > path[pathIndex] || 'F' < path[pathIndex]))
                                return false;
                        if (pathIndex >= pathLen || '-' != path[pathIndex])
                            return false;
                        ++pathIndex;
                        for (int j = 0; j < 3; j++)
                        {
                            for (i = 0; i < 4; i++, ++pathIndex)
                                if (pathIndex >= pathLen || ('0' > path[pathIndex] || '9' < path[pathIndex]) && ('a' > path[pathIndex] || 'f' < path[pathIndex]) && ('A' > path[pathIndex] || 'F' < path[pathIndex]))
                                    return false;
                            if (pathIndex >= pathLen || '-' != path[pathIndex])
                                return false;
                            ++pathIndex;
                        }
                        for (i = 0; i < 12; i++, ++pathIndex)
                            if (pathIndex >= pathLen || ('0' > path[pathIndex] || '9' < path[pathIndex]) && ('a' > path[pathIndex] || 'f' < path[pathIndex]) && ('A' > path[pathIndex] || 'F' < path[pathIndex]))
                                return false;
                    }
                    else if ('^' == pat[patIndex])
                    {
                        // '^' matches one or more digits, greedily with backtracking. For "/a^2"
                        // against "/a12", it first consumes "12" and fails on "2", then backs off
                        // to "1" and matches the final "2".
                        ++patIndex;
                        i = pathIndex;
                        while (pathIndex < pathLen && Char.IsDigit(path[pathIndex]))
                            ++pathIndex;
                        for (; pathIndex > i; --pathIndex)
                            if (InternalMatch(pat, patIndex, patLen, path, pathIndex, pathLen))
                                return true;
                        return false;
                    }
                    else if ((pathIndex < pathLen && patIndex < patLen && pat[patIndex] == path[pathIndex]) || (pathIndex >= pathLen && patIndex >= patLen))
                    {
                        ++pathIndex;
                        ++patIndex;
                    }
                    else
                        return false;
                }

                // Reached after the pattern is used up; the match holds only if the path is also
                // used up, so "/a" does not match "/ab".
                return pathIndex >= pathLen;
            }

            /// <summary>
            /// An empty, non-pattern path whose root is "" and which has no attribute, index or
            /// clause.
            /// </summary>
            private Path()
            {
                attributeName = String.Empty;
                hasAttributeName = false;
                hasIndex = false;
                index = 0;
                indexedFromEnd = false;
                isPattern = false;
                root = String.Empty;
                whereClause = null;
            }

            private void InternalSetIndex(int index)
            {
                this.index = index;
                this.indexedFromEnd = false;
            }

            private Path(string root, bool parse) : this()
            {
                this.root = root;
            }

            /// <summary>
            /// For a plain path, tests whether the entry's path equals the root, case-sensitively;
            /// the attribute and index parts are ignored. For a pattern, it runs the glob match and
            /// then the where clause.
            /// </summary>
            public static bool operator ^(Path a, Entry e)
            {
                // (path ^ Entry) - Tests if the given entry matches the path being tested.
                if (!a.isPattern)
                    return (0 == String.Compare(e.Path, a.root));

                if (!Path.InternalMatch(a.root, 0, a.root.Length, e.Path, 0, e.Path.Length))
                    return false;

                if (null != a.whereClause && !a.whereClause.Evaluate(e))
                    return false;

                return true;
            }

            /// <summary>
            /// When exactly one side is a pattern, the other side's root is globbed against it.
            /// When both or neither are patterns, the roots and clauses must be equal. Null with
            /// non-null gives false.
            /// </summary>
            public static bool operator ^(Path a, Path b)
            {
                // (path ^ path) - Tests if two paths match, specially handling wildcard and
                // pattern characters so that paths can be used as the "glob" for wildcards.
                if (Object.ReferenceEquals(null, a) && Object.ReferenceEquals(null, b))
                    return true;

                if (!Object.ReferenceEquals(null, a) && !Object.ReferenceEquals(null, b))
                {
                    if (a.isPattern && !b.isPattern)
                        return Path.InternalMatch(a.root, 0, a.root.Length, b.root, 0, b.root.Length);
                    if (b.isPattern && !a.isPattern)
                        return Path.InternalMatch(b.root, 0, b.root.Length, a.root, 0, a.root.Length);

                    return (0 == String.Compare(a.root, b.root) && a.whereClause == b.whereClause);
                }

                return false;
            }

            /// <summary>
            /// Compares the root and the clause only, so "/a.x" and "/a#2" count as equal.
            /// </summary>
            public static bool operator !=(Path a, Path b)
            {
                // (path != path) - Just the opposite of matching
                if (Object.ReferenceEquals(null, a) && Object.ReferenceEquals(null, b))
                    return false;
                
                if (!Object.ReferenceEquals(null, a) && !Object.ReferenceEquals(null, b))
                    return (0 != String.Compare(a.root, b.root) || a.whereClause != b.whereClause);

                return true;
            }

            public static bool operator ==(Path a, Path b)
            {
                // (path == path) - Test equality of two paths
                if (Object.ReferenceEquals(a, null) && Object.ReferenceEquals(b, null))
                    return true;
                
                if (!Object.ReferenceEquals(null, a) && !Object.ReferenceEquals(null, b))
                    return (0 == String.Compare(a.root, b.root) && a.whereClause == b.whereClause);

                return false;
            }

            /// <summary>
            /// Normalizes in two passes. A forward pass builds the rooted, lowercased root,
            /// handling separators, dot navigation and wildcards. A backward pass then splits off
            /// the attribute name or index from the final segment.
            /// </summary>
            public Path(string path) : this()
            {
                #region Path Parsing
                // Things in the path are case-insensitive unless there's a `
                // around it or it's a value.
                //
                // Because of these rules, all path parts may be reduced to
                // lower case to simplify subsequent processing iff they are
                // not enclosed in back ticks.

                // Check to see if there is anything to parse.
                if (null == path || path.Length == 0)
                    return;

                // The builder always starts with '/', so every non-empty input becomes rooted; for
                // example, "A\\B" becomes "/a/b".
                StringBuilder sb = new StringBuilder(path.Length);
                int i = 0;
                int l = path.Length;
                int j, n;
                bool exact = false;

                sb.Append('/');

                // Remove leading slashes to force rooting at top of dictionary.
                for (; i < l && ('\\' == path[i] || '/' == path[i]); ++i) ;

                while (i < l)
                {
                    // Backticks are kept in the output so InternalMatch can require them in entry
                    // paths. Text between them keeps its case and loses its wildcard meaning.
                    if (path[i] == '`')
                    {
                        sb.Append('`');
                        ++i;
                        exact = !exact;
                    }
                    else if (exact)
                        sb.Append(path[i++]);
                    else switch (path[i])
                         {
                             // A run of '*' collapses to one, since repeated stars match the same
                             // text.
                             case '*': // Any characters
                                sb.Append('*');
                                ++i;
                                for (; i < l && '*' == path[i]; ++i) ;
                                isPattern = true;
                                break;
                             // '+' is a wildcard only as the last input character. Anywhere else
                             // it becomes '_', so "a+b" becomes "/a_b".
                             case '+':
                                ++i;
                                if (i < l)
                                    sb.Append('_');
                                else
                                {
                                    sb.Append('+');
                                    isPattern = true;
                                }
                                break;
                             // '?', '^' and '&' mark the path as a pattern and are stored as they
                             // are, for InternalMatch to interpret.
                             case '?':
                                isPattern = true;
                                goto default;
                             case '^': // Digit class
                                goto case '?';
                             case '&': // GUID class
                                goto case '?';
                             case '|': // Introduces where clause evaluation
                                // Everything from '|' onward is the where clause. It doesn't
                                // become part of the root, and parsing stops here.
                                this.whereClause = new WhereClause(path.Substring(i), 0);
                                this.isPattern = true;
                                i = l;
                                break;
                             default: // An ordinary character
                                // Lowercased outside backticks, so paths differing only in case
                                // share the same root.
                                sb.Append(Char.ToLower(path[i++]));
                                break;
                             case '\\': // Slash handling (with lookahead)
                                goto case '/';
                             case '/':
                                // A run of slashes or backslashes adds a single '/', and none
                                // right after the leading '/', so "a//b" becomes "/a/b".
                                if (sb.Length > 1)
                                    sb.Append('/');
                                ++i;
                                for (; i < l && ('/' == path[i] || '\\' == path[i]); ++i) ;
                                break;
                             case '.': // Can be dot-handling with lookahead or literal
                                // A dot that follows '/' in the input and is followed by '.', a
                                // separator or '+' navigates. Each dot beyond the first removes
                                // one segment already built. "alpha/beta/../gamma" becomes
                                // "/alpha/gamma", and "a/./b" becomes "/a/b".
                                if (i > 0 && i + 1 < l && '/' == path[i - 1] && ('.' == path[i + 1] || i + 1 == l || '/' == path[(i + 1)] || '\\' == path[(i + 1)] || '+' == path[(i + 1)]))
                                {
                                    // Need to "go up" by somehow affecting path
                                    n = 1;
                                    for (; i + n < l && '.' == path[i + n]; n++) ;
                                    i += n;

                                    // Save the length of the current output
                                    j = sb.Length - 1;

                                    // Follow some number of slashes backwards to remove the string
                                    n--;
                                    for (; n > 0; n--)
                                    {
                                        // Stepping back two characters skips the slash and at
                                        // least one character, so the walk stops at the previous
                                        // '/' instead of the current one.
                                        j -= 2; // Skip back over the slash to get past one character

                                        // Now walk back to the previous slash
                                        for (; j > 1 && '/' != sb[j]; j--) ;
                                    }
                                    // Clamping keeps the leading '/', so navigation can't go above
                                    // the root: "a/../../b" becomes "/b".
                                    if (j < 1)
                                        j = 1;
                                    sb.Remove(j, sb.Length - j);
                                }
                                else
                                {
                                    // Not sure what to do with this period, so allow it
                                    if ('/' != sb[sb.Length - 1])
                                        sb.Append('.');
                                    ++i;
                                    for (; i < l && '.' == path[i]; ++i) ;
                                }
                                break;
                         }
                }

                // See if we closed out the last exact match section.
                if (exact)
                {
                    // Closes an unterminated backtick so the backward scan sees balanced pairs.
                    sb.Append('`');
                    exact = false;
                }

                // Drops trailing whitespace and slashes but keeps at least the leading "/".
                while (sb.Length > 1 && (Char.IsWhiteSpace(sb[sb.Length - 1]) || '/' == sb[sb.Length - 1]))
                    sb.Remove(sb.Length - 1, 1);

                // Now dig through the output string and disentangle root elements
                // from attribute names and index specifiers.
                bool foundSlash = false;
                int hashPos = -1;
                int dotPos = -1;
                for (i = sb.Length - 1; i >= 0; --i)
                {
                    if (sb[i] == '`')
                        exact = !exact;
                    else if (!exact)
                    {
                        switch (sb[i])
                        {
                            case '/':
                                foundSlash = true;
                                break;
                            case '#':
                                if (foundSlash || -1 != hashPos)
                                    sb[i] = '_';
                                else
                                    hashPos = i;
                                break;
                            case '.':
                                if (foundSlash || -1 != dotPos)
                                    sb[i] = '_';
                                else
                                    dotPos = i;
                                break;
                            default:
                                break;
                        }
                    }
                }
                // When both remain, the attribute wins and the index text is removed: "x#3.color"
                // and "x.color#3" both become "/x.color".
                if (-1 != hashPos && -1 != dotPos)
                {
                    if (hashPos < dotPos)
                    {
                        sb.Remove(hashPos, dotPos - hashPos);
                        dotPos = hashPos;
                    }
                    else
                        sb.Remove(hashPos, sb.Length - hashPos);
                    hashPos = -1;
                }
                if (-1 != hashPos)
                {
                    this.hasIndex = true;
                    this.root = sb.ToString(0, hashPos);
                    // Look ahead
                    if (hashPos < sb.Length - 1)
                    {
                        // A '-' right after '#' counts from the end. Non-digits after it are
                        // deleted before parsing, and with no digits the index stays 0. "items#-2"
                        // gives root "/items", IndexedFromEnd and Index 2; "items#x5" gives Index
                        // 5.
                        this.indexedFromEnd = ('-' == sb[hashPos + 1]);
                        int k = hashPos + (this.indexedFromEnd ? 2 : 1);
                        for (i = k; i < sb.Length; i++)
                            if (!Char.IsDigit(sb[i]))
                            {
                                sb.Remove(i, 1);
                                --i;
                            }

                        if (k < sb.Length)
                        {
                            string ndx = sb.ToString(k, sb.Length - k);
                            try
                            {
                                this.index = Int32.Parse(ndx);
                                if (this.index < 0)
                                    this.index = 0;
                            }
                            catch (FormatException) { }
                        }
                    }
                }
                else if (-1 != dotPos)
                {
                    this.hasAttributeName = true;
                    // The attribute name keeps its dot, so ToString can append it directly.
                    this.attributeName = sb.ToString(dotPos, sb.Length - dotPos);
                    this.root = sb.ToString(0, dotPos);
                }
                else
                    this.root = sb.ToString();
                #endregion
            }

            /// <summary>
            /// Copies every field; the copy refers to the same WhereClause object as p.
            /// </summary>
            public Path(Path p)
            {
                this.attributeName = p.attributeName;
                this.hasAttributeName = p.hasAttributeName;
                this.hasIndex = p.hasIndex;
                this.index = p.index;
                this.indexedFromEnd = p.indexedFromEnd;
                this.isPattern = p.isPattern;
                this.root = p.root;
                this.whereClause = p.whereClause;
            }

            /// <summary>
            /// Same rule as operator ==. GetHashCode uses only the root, which equal paths share,
            /// so the two stay consistent.
            /// </summary>
            public override bool Equals(object obj)
            {
                Path p = obj as Path;

                if (null != p)
                    return (0 == String.Compare(this.root, p.root) && this.whereClause == p.whereClause);
                else
                    return false;
            }

            public override int GetHashCode()
            {
                return this.root.GetHashCode();
            }

            /// <summary>
            /// Reassembles root, then the attribute name or "#n"/"#-n", then "|" and the clause in
            /// the grammar the constructor parses.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.root);
                if (this.hasAttributeName)
                    sb.Append(this.attributeName);
                else if (this.hasIndex)
                {
                    if (this.indexedFromEnd)
                        sb.Append("#-");
                    else
                        sb.Append("#");
                    sb.Append(this.index.ToString());
                }
                if (null != this.whereClause)
                {
                    sb.Append("|");
                    sb.Append(this.whereClause.ToString());
                }

                return sb.ToString();
            }

            #region READ-ONLY Public Properties
            public string AttributeName { get { return this.attributeName; } }
            public bool HasAttributeName { get { return this.hasAttributeName; } }
            public bool HasIndex { get { return this.hasIndex; } }
            public int Index { get { return this.index; } }
            public bool IndexedFromEnd { get { return this.indexedFromEnd; } }
            public bool IsPattern { get { return this.isPattern; } }
            public string Root { get { return this.root; } }
            public bool HasClause { get { return (null != this.whereClause); } }
            public string Clause { get { return (null != this.whereClause) ? this.whereClause.ToString() : String.Empty; } }
            #endregion
        }

        /// <summary>
        /// List value stored in an entry. Positions passed through IVector are clamped into range,
        /// and tail positions count back from Count. Mutations through IVector take the lock on the
        /// list's SyncRoot.
        /// </summary>
        [Serializable] public class Vector : IEnumerable, IDisposable, IVector, ISerializedObjectAware
        {
            private ArrayList items;

            #region IVector Members
            /// <summary>
            /// A tail index becomes Count - index before the indexer clamps it. With 5 items: tail
            /// 1 gives 4, the last item; tail 0 gives 5, clamped to 4; index 99 is clamped to 4. On
            /// an empty vector the clamp yields -1, which ArrayList rejects with an exception.
            /// </summary>
            object IVector.GetEntry(int index, bool tail)
            {
                if (tail)
                    index = items.Count - index;

                return this[index];
            }

            /// <summary>
            /// Clamps to [0, Count]; Count means append. With 3 items, index 7 becomes 3 and
            /// appends, setting added to true. Tail 1 becomes 2, which replaces the last item and
            /// returns the old value in prevVal. It returns the position actually used.
            /// </summary>
            int IVector.SetEntry(int index, bool tail, object value, out bool added, out object prevVal)
            {
                prevVal = null;
                lock (items.SyncRoot)
                {
                    if (tail)
                        index = items.Count - index;

                    index = Math.Min(items.Count, Math.Max(0, index));

                    if (index == items.Count)
                    {
                        index = items.Add(value);
                        added = true;
                    }
                    else
                    {
                        prevVal = items[index];
                        items[index] = value;
                        added = false;
                    }

                    return index;
                }
            }

            /// <summary>
            /// Inserts and shifts later items instead of replacing. With 3 items, tail 0 appends
            /// and tail 1 inserts before the last item. It returns the position used.
            /// </summary>
            int IVector.AddEntry(int index, bool tail, object value)
            {
                lock (items.SyncRoot)
                {
                    if (tail)
                        index = items.Count - index;

                    index = Math.Min(items.Count, Math.Max(0, index));

                    if (index == items.Count)
                        index = items.Add(value);
                    else
                        items.Insert(index, value);

                    return index;
                }
            }

            /// <summary>
            /// Clamps to [0, Count - 1]. On an empty vector this gives -1, so nothing is removed,
            /// removed is false, and -1 is returned. Tail 1 removes the last item.
            /// </summary>
            int IVector.RemoveEntry(int index, bool tail, out bool removed, out object lastVal)
            {
                lock (items.SyncRoot)
                {
                    if (tail)
                        index = items.Count - index;

                    index = Math.Min(items.Count - 1, Math.Max(0, index));
                    if (0 <= index)
                    {
                        lastVal = items[index];
                        items.RemoveAt(index);
                        removed = true;
                    }
                    else
                    {
                        removed = false;
                        lastVal = null;
                    }

                    return index;
                }
            }
        #endregion

            public Vector()
            {
                items = new ArrayList();
            }

            #region ISerializedObjectAware Members
            /// <summary>
            /// Builds a copy under the lock, with each non-null item wrapped unless it is already a
            /// wrapper; the original vector keeps its items. Null items stay null.
            /// </summary>
            object ISerializedObjectAware.GetNetworkSafeContents(ComAwareBinaryFormatter fmt)
            {
                Vector rc;
                int i;

                lock (items.SyncRoot)
                {
                    rc = new Vector();
                    rc.items.Capacity = items.Count;
                    for (i = 0; i < items.Count; ++i)
                    {
                        object o = items[i];

                        if (null != o && !typeof(SerializedObject).Equals(o.GetType()))
                            o = new SerializedObject(fmt, o);

                        rc.items.Add(o);
                    }

                    return rc;
                }
            }

            /// <summary>
            /// Unwraps in place on a deserialized copy. Any item that isn't a wrapper becomes null,
            /// which after GetNetworkSafeContents applies only to items that were already null.
            /// </summary>
            void ISerializedObjectAware.RevertToUnsafeContents(ComAwareBinaryFormatter fmt)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    SerializedObject so = items[i] as SerializedObject;
                    if (null != so)
                        items[i] = so.GetObject(fmt);
                    else
                        items[i] = null;
                }
            }
            #endregion
            
            public Vector(params object[] values)
            {
                items = new ArrayList(values);
            }

            /// <summary>
            /// Stops adding items once the text reaches 200 characters, and cuts each item to 50
            /// characters plus "...". Ten 60-character strings give four shortened items (219
            /// characters) followed by ", +6 items".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.Append('<');
                int i;
                for (i = 0; i < items.Count && sb.Length < 200; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                        sb.Append(' ');
                    }

                    object o = items[i];
                    if (null == o)
                        sb.Append("null");
                    else
                    {
                        string s = o.ToString();
                        if (s.Length > 50)
                        {
                            sb.Append(s.Substring(0, 50));
                            sb.Append("...");
                        }
                        else
                            sb.Append(s);
                    }
                }
                if (i < Count)
                {
                    sb.Append(", +");
                    sb.Append(Count - i);
                    sb.Append(" item");
                    if (Count - i > 1)
                        sb.Append('s');
                }

                sb.Append('>');

                return sb.ToString();
            }

            /// <summary>
            /// Lets callers hold the same lock the IVector methods use, for example while
            /// enumerating.
            /// </summary>
            public object SyncRoot { get { return this.items.SyncRoot; } }

            #region IEnumerable Members
            /// <summary>
            /// Returns the list's own enumerator without taking the lock.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return this.items.GetEnumerator();
            }
            #endregion

            #region IDisposable Members
            /// <summary>
            /// Disposes each IDisposable element, then empties the list. The same ArrayList is put
            /// back, so SyncRoot, Count and further use keep working on an empty vector.
            /// </summary>
            public void Dispose()
            {
                lock (items.SyncRoot)
                {
                    if (null != items)
                    {
                        ArrayList tmp = items;
                        items = null;
                        foreach (object o in tmp)
                        {
                            IDisposable d = o as IDisposable;
                            if (null != d)
                                d.Dispose();
                        }
                        tmp.Clear();
                        items = tmp;
                    }
                }
            }
            #endregion
            
            /// <summary>
            /// Clamps like GetEntry, so out-of-range indexes read the first or last item; an empty
            /// vector still fails.
            /// </summary>
            public object this[int index] { get { return this.items[Math.Min(items.Count - 1, Math.Max(0, index))]; } }
            public int IndexOf(object value, int start) { return this.items.IndexOf(value, start); }
            /// <summary>
            /// Finds items with ArrayList.IndexOf, which compares by Equals.
            /// </summary>
            public bool Contains(object value) { return (-1 != this.items.IndexOf(value, 0)); }
            public int Count { get { return this.items.Count; } }
            public Array ToArray(Type type) { return this.items.ToArray(type); }
        }

        /// <summary>
        /// Filters the items Hashtable's DictionaryEntry pairs through the Path ^ Entry test and
        /// yields the matching entries. GetEnumerator returns the same object, so it is
        /// single-pass: one foreach consumes it unless Reset is called.
        /// </summary>
        private class Enumerator : IEnumerable, IEnumerator
        {
            private Path pattern;
            private IEnumerator enumerator;

            public Enumerator(Path pattern, IEnumerator enumerator)
            {
                this.pattern = pattern;
                this.enumerator = enumerator;
            }

            public IEnumerator GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Skips entries that fail the glob or the where clause; returns false once the table
            /// is exhausted.
            /// </summary>
            public bool MoveNext()
            {
                while (enumerator.MoveNext())
                    if (pattern ^ (((DictionaryEntry)enumerator.Current).Value as Entry))
                        return true;

                return false;
            }

            public void Reset()
            {
                enumerator.Reset();
            }

            /// <summary>
            /// Meaningful only after MoveNext has returned true.
            /// </summary>
            public object Current { get { return (((DictionaryEntry)enumerator.Current).Value as Entry); } }
        }

        /// <summary>
        /// Deferred work item placed on notifQ and run by notifQ_ItemQueued.
        /// </summary>
        private interface INotification
        {
            void Invoke();
        }

        /// <summary>
        /// Delivers one change event to one subscriber when invoked.
        /// </summary>
        private class Notification : INotification
        {
            private INotifiable notifiable;
            private SubscriptionEventArgs args;
            public Notification(INotifiable notifiable, SubscriptionEventArgs args)
            {
                this.notifiable = notifiable;
                this.args = args;
            }

            public void Invoke()
            {
                notifiable.Notify(args);
            }

            /// <summary>
            /// Enqueues one notification for each subscriber whose CanNotify accepts the entry. It
            /// returns whether any were queued, which Import uses to decide whether to keep an
            /// entry.
            /// </summary>
            public static bool QueueNotifications(WorkQueue queue, ICollection subscriptions, SubscriptionEventArgs e)
            {
                bool rc = false;
                foreach (INotifiable n in subscriptions)
                    if (n.CanNotify(e.Entry))
                    {
                        queue.Enqueue(new Notification(n, e));
                        rc = true;
                    }

                return rc;
            }
        }

        /// <summary>
        /// Tells one subscriber that its subscription was added, changed or removed; no CanNotify
        /// filter applies.
        /// </summary>
        private class SubscriptionChangedNotification : INotification
        {
            private INotifiable n;
            private SubscriptionNotification reason;

            public SubscriptionChangedNotification(INotifiable n, SubscriptionNotification reason)
            {
                this.n = n;
                this.reason = reason;
            }

            public void Invoke()
            {
                n.SubscriptionUpdated(this.reason);
            }
        }

        /// <summary>
        /// One stored node: path, value, attributes and last sender. Mutators sit behind the
        /// private IEntry interface, so code outside Dictionary sees only the read-only members.
        /// </summary>
        [Serializable] public class Entry : IEntry, ISerializedObjectAware
        {
            /// <summary>
            /// The normalized root the entry is stored under in items.
            /// </summary>
            private readonly string path;
            private object value;
            /// <summary>
            /// Null until the first attribute is set. Keys compare without case through
            /// CaseInsensitiveComparer.
            /// </summary>
            private ListDictionary attributes;
            /// <summary>
            /// True after construction and after any mutator runs. Adopt clears it on every entry
            /// to find the ones an incoming batch did not cover.
            /// </summary>
            private bool touched;
            /// <summary>
            /// The Guid of the last writer, as recorded by callers through IEntry.Sender;
            /// Guid.Empty at first.
            /// </summary>
            private Guid sender;

            /// <summary>
            /// Not serialized; the Attributes getter rebuilds it on demand.
            /// </summary>
            [NonSerialized] private ReadOnlyListDictionary ro_attributes;

            /// <summary>
            /// Read-only view over the attribute dictionary that also answers ".sender" from the
            /// owning entry. That key appears in lookups and Contains but not in Keys, Values or
            /// Count. Every mutator throws NotSupportedException.
            /// </summary>
            private class ReadOnlyListDictionary : IDictionary
            {
                internal readonly ListDictionary data;
                private Entry owner;

                public ReadOnlyListDictionary(ListDictionary data, Entry owner)
                {
                    this.data = data;
                    this.owner = owner;
                }

                #region IDictionary Members
                public bool IsReadOnly { get { return true; } }

                public IDictionaryEnumerator GetEnumerator()
                {
                    return this.data.GetEnumerator();
                }

                public object this[object key]
                {
                    get
                    {
                        // Lowercases the key before comparing with ".sender" and before looking it
                        // up; a missing key yields null from ListDictionary.
                        string s = key.ToString().ToLower();
                        if (s == AttributeNames.Sender)
                            return owner.Sender;
                        else
                            return data[s];
                    }
                    set
                    {
                        throw new NotSupportedException("Collection is read-only.");
                    }
                }

                public void Remove(object key)
                {
                    throw new NotSupportedException("Collection is read-only.");
                }

                public bool Contains(object key)
                {
                    string s = key.ToString().ToLower();
                    return (s == AttributeNames.Sender || data.Contains(s));
                }

                public void Clear()
                {
                    throw new NotSupportedException("Collection is read-only.");
                }

                public ICollection Values { get { return data.Values; } }

                public void Add(object key, object value)
                {
                    throw new NotSupportedException("Collection is read-only.");
                }

                public ICollection Keys { get { return data.Keys; } }
                #endregion

                #region ICollection Members
                public bool IsFixedSize { get { return true; } }

                public bool IsSynchronized { get { return data.IsSynchronized; } }

                public int Count { get { return data.Count; } }

                public void CopyTo(Array array, int index)
                {
                    data.CopyTo(array, index);
                }

                public object SyncRoot { get { return data.SyncRoot; } }
                #endregion

                #region IEnumerable Members
                IEnumerator IEnumerable.GetEnumerator()
                {
                    return ((IEnumerable)data).GetEnumerator();
                }
                #endregion
            }

            /// <summary>
            /// A new entry has no value and no attributes, is marked touched, and has an empty
            /// sender.
            /// </summary>
            public Entry(string path)
            {
                this.path = path;
                this.value = null;
                this.attributes = null;
                this.ro_attributes = null;
                this.touched = true;
                this.sender = Guid.Empty;
            }

            #region IEntry Interface
            bool IEntry.Touched { get { return this.touched; } set { this.touched = value; } }

            Guid IEntry.Sender { get { return this.sender; } set { this.sender = value; } }

            public Guid Sender { get { return this.sender; } }

            /// <summary>
            /// True only when ".nostore" holds a boolean true. A value of any other type throws
            /// InvalidCastException, which is caught, so the result is false.
            /// </summary>
            bool IEntry.NoStore 
            {
                get
                {
                    try
                    {
                        return
                            DefinesAttribute(Dictionary.AttributeNames.NoStore) &&
                            (bool)attributes[Dictionary.AttributeNames.NoStore];
                    }
                    catch (InvalidCastException) { }

                    return false;
                }
            }

            /// <summary>
            /// Builds a detached copy with the same path and sender, the value wrapped, and each
            /// attribute value wrapped under the same key. The copy is touched because its
            /// constructor sets that flag.
            /// </summary>
            object ISerializedObjectAware.GetNetworkSafeContents(ComAwareBinaryFormatter fmt)
            {
                Entry rc = new Entry(this.path);
                rc.sender = this.sender;
                if (null != this.value)
                    rc.value = new SerializedObject(fmt, this.value);
                if (null != this.attributes)
                {
                    rc.attributes = new ListDictionary(new CaseInsensitiveComparer());
                    lock (this.attributes.SyncRoot)
                        foreach (DictionaryEntry de in this.attributes)
                            rc.attributes.Add(de.Key, new SerializedObject(fmt, de.Value));
                }

                return rc;
            }

            /// <summary>
            /// Marks the entry touched, unwraps the value, and rebuilds the attributes into a new
            /// dictionary. Attribute values that aren't wrappers are dropped.
            /// </summary>
            void ISerializedObjectAware.RevertToUnsafeContents(ComAwareBinaryFormatter fmt)
            {
                touched = true;
                SerializedObject so = value as SerializedObject;
                if (null != so)
                    value = so.GetObject(fmt);

                if (null != attributes)
                {
                    ListDictionary old = attributes;
                    attributes = new ListDictionary(new CaseInsensitiveComparer());
                    lock (old.SyncRoot)
                        lock (this.attributes.SyncRoot)
                            foreach (DictionaryEntry de in old)
                            {
                                so = de.Value as SerializedObject;
                                if (null != so)
                                    attributes[de.Key] = so.GetObject(fmt);
                            }
                }
            }

            /// <summary>
            /// Copies this entry's attributes into the target, so the source is the entry the
            /// method is called on. The target gets its own dictionary, so later edits don't cross
            /// over, though the values are the same objects. A source without attributes leaves the
            /// target with none.
            /// </summary>
            void IEntry.CloneAttributes(IEntry entry)
            {
                Entry e = entry as Entry;

                if (null == this.attributes)
                    e.attributes = null;
                else
                {
                    e.attributes = new ListDictionary(new CaseInsensitiveComparer());
                    lock (this.attributes)
                        foreach (DictionaryEntry de in this.attributes)
                            e.attributes.Add(de.Key, de.Value);
                }
            }

            /// <summary>
            /// Any value write marks the entry touched, which keeps it from being pruned by Adopt.
            /// </summary>
            void IEntry.SetValue(object value)
            {
                this.value = value;
                this.touched = true;
            }

            /// <summary>
            /// A null value removes the attribute instead of storing null. The dictionary is
            /// created on first use.
            /// </summary>
            void IEntry.SetAttribute(string name, object value)
            {
                if (null == value)
                {
                    if (null != attributes)
                        attributes.Remove(name);
                }
                else
                {
                    if (null == attributes)
                        attributes = new ListDictionary(new CaseInsensitiveComparer());
                    attributes[name] = value;
                }
                this.touched = true;
            }

            void IEntry.ClearAttribute(string name)
            {
                if (null != attributes)
                    attributes.Remove(name);
                this.touched = true;
            }
            #endregion

            #region Public Read-Only Properties
            public string Path { get { return this.path; } }
            public object Value { get { return this.value; } }
            public bool IsVector { get { return (this.value is Vector); } }
            /// <summary>
            /// Reuses the cached view while it still wraps the current dictionary, and rebuilds it
            /// after the dictionary is replaced, as in RevertToUnsafeContents. With no attributes,
            /// a new empty view is built on each access, because its data can never equal null.
            /// </summary>
            public IDictionary Attributes
            {
                get
                {
                    if (null == this.ro_attributes || this.ro_attributes.data != this.attributes)
                        this.ro_attributes = new ReadOnlyListDictionary(this.attributes ?? new ListDictionary(), this);
                    return this.ro_attributes;
                }
            }
            #endregion

            /// <summary>
            /// ".sender" must match with exact case and is always defined; other names go through
            /// the case-insensitive dictionary.
            /// </summary>
            public bool DefinesAttribute(string name)
            {
                return (AttributeNames.Sender == name || (null != this.attributes) && this.attributes.Contains(name));
            }
        }

        /// <summary>
        /// Maps each normalized root to its Entry. Its SyncRoot guards changes and is exposed
        /// through SyncRoot.
        /// </summary>
        private Hashtable items;
        /// <summary>
        /// The subscribers (INotifiable); guarded by its own SyncRoot.
        /// </summary>
        private ArrayList subscriptions;
        /// <summary>
        /// Holds pending notifications; the ItemQueued handler runs them.
        /// </summary>
        private WorkQueue notifQ;

        protected WorkQueue NotifQ
        {
            get { return notifQ; }
        }

        /// <summary>
        /// Runs each INotification in the batch in order and ignores other objects.
        /// </summary>
        private void notifQ_ItemQueued(object sender, WorkQueueEventArgs e)
        {
            // The queue hands over the batch it dequeued; invoke each notification in order.
            foreach (object o in e.DequeuedObjects)
            {
                INotification n = o as INotification;
                if (null != n)
                    n.Invoke();
            }
        }

        /// <summary>
        /// Forwards to the queue's Suspend; IsNotificationSuspended reports the resulting state.
        /// </summary>
        protected void SuspendNotifications()
        {
            this.notifQ.Suspend(null);
        }

        protected void ResumeNotifications()
        {
            this.notifQ.Resume(null);
        }


        /// <summary>
        /// Enqueues a subscription-change notice directly, without a CanNotify check.
        /// </summary>
        protected void QueueNotification(INotifiable n, SubscriptionNotification reason)
        {
            this.notifQ.Enqueue(new SubscriptionChangedNotification(n, reason));
        }

        /// <summary>
        /// Queues the event for the given subscribers only, filtered by CanNotify.
        /// </summary>
        protected bool QueueNotification(SubscriptionEventArgs e, ICollection col)
        {
            return Notification.QueueNotifications(this.notifQ, col, e);
        }

        /// <summary>
        /// Queues the event for all current subscribers while holding the subscription list's lock,
        /// so the list can't change during the pass.
        /// </summary>
        protected bool QueueNotification(SubscriptionEventArgs e) 
        {
            lock (subscriptions.SyncRoot)
                return QueueNotification(e, subscriptions);
        }

        /// <summary>
        /// The handler is attached in the constructor, before anything is queued, so no
        /// notification goes unprocessed.
        /// </summary>
        protected Dictionary()
        {
            items = new Hashtable();
            subscriptions = new ArrayList();
            notifQ = new WorkQueue();
            notifQ.Name = "notifQ";
            notifQ.ItemQueued += new WorkQueueEventHandler(notifQ_ItemQueued);
        }

        /// <summary>
        /// Callers should lock Subscriptions.SyncRoot while changing or enumerating the list.
        /// </summary>
        protected ArrayList Subscriptions
        {
            get { return this.subscriptions; }
        }

        /// <summary>
        /// Parses the path and looks up its root directly; attribute, index and clause parts are
        /// ignored. It returns null when no entry has that root.
        /// </summary>
        public Entry GetEntry(string path)
        {
            Path p = new Path(path);
            return items[p.Root] as Entry;
        }

        // Assumes another thread is handling subscriber interaction
        protected void Import(IEnumerable entries, bool always, ICollection notifiers, SubscriptionNotification reason)
        {
            // Merges a batch while holding the items lock. New entries are added and existing ones
            // take the incoming value and attributes, but only when some subscriber accepts the
            // event or always is true. Then each notifier is marked updated and, unless the reason
            // is Remove, receives every stored entry again.
            Entry e;
            lock (items.SyncRoot)
            {
                foreach (Entry n in entries)
                {
                    // Looks up by the incoming entry's path, which is expected to be a normalized
                    // root, since that is the key format items uses.
                    e = items[n.Path] as Entry;
                    if (null == e)
                    {
                        if (QueueNotification(new SubscriptionEventArgs(n, n.Value, n.Sender)) || always)
                            items.Add(n.Path, n);
                    }
                    else
                        if (QueueNotification(new SubscriptionEventArgs(e, n.Value, SubscriptionNotification.Change, n.Value, n.Sender)) || always)
                    {
                        ((IEntry)e).SetValue(n.Value);
                        ((IEntry)n).CloneAttributes(e);
                    }
                }
            }

            // Note that every notifier may return false here because of a
            // transaction issue.  In general, the transaction should update
            // the notifier to reflect consistency.  Because we don't have
            // the updated entry values at the time we call, though,
            // we just pass all entries to see if the notifier might match
            // anything.
            foreach (INotifiable notifier in notifiers)
                notifier.MarkAsUpdated(reason);

            // "Update local subscribers"
            if (SubscriptionNotification.Remove != reason)
                QueueExistingNotifications(notifiers);
        }

        /// <summary>
        /// Replays each stored entry as an Add event to the given notifiers, filtered by CanNotify,
        /// so they can catch up on the full state.
        /// </summary>
        protected void QueueExistingNotifications(ICollection notifiers)
        {
            lock (items.SyncRoot)
            {
                foreach (Entry e in items.Values)
                    QueueNotification(new SubscriptionEventArgs(e, e.Value, SubscriptionNotification.Add, e.Value, e.Sender), notifiers);
            }
        }

        /// <summary>
        /// Same merge as the other Import, without the notifier follow-up. This form also copies
        /// the incoming Sender onto existing entries, and it takes the items lock only around
        /// insertions.
        /// </summary>
        protected void Import(IEnumerable entries, bool always)
        {
            Entry e;
            IEntry e2;
            foreach (Entry n in entries)
            {
                e = items[n.Path] as Entry;
                if (null == e)
                {
                    if (QueueNotification(new SubscriptionEventArgs(n, n.Value, n.Sender)) || always)
                        lock (items.SyncRoot)
                            items.Add(n.Path, n);
                }
                else
                    if (QueueNotification(new SubscriptionEventArgs(e, n.Value, SubscriptionNotification.Change, n.Value, n.Sender)) || always)
                {
                    e2 = e;
                    e2.SetValue(n.Value);
                    e2.Sender = n.Sender;
                    ((IEntry)n).CloneAttributes(e2);
                }
            }
        }

        /// <summary>
        /// True while notifications are still waiting in the queue.
        /// </summary>
        public bool IsNotificationPending { get { return 0 < this.notifQ.Count; } }
        public bool IsNotificationSuspended { get { return this.notifQ.IsSuspended; } }

        // This is the synchronizing method.  The purpose of adopt
        // is to make our dictionary the union of what we have
        // now and what was sent to us.  To do that we update
        // ourselves with the new entries before removing the
        // entries that are missing.
        protected void Adopt(IEnumerable entries, Guid id)
        {
            // Clears touched on all entries. Incoming entries are then added or copied in, and
            // SetValue re-marks each existing one. Entries still untouched afterwards are removed
            // unless they are transient for id, and each removal queues a Remove event carrying id
            // as sender.
            Entry x;
            lock (items.SyncRoot)
            {
                foreach (DictionaryEntry de in items)
                    ((IEntry)de.Value).Touched = false;

                // Update and add whatever we had incoming
                foreach (Entry e in entries)
                {
                    x = items[e.Path] as Entry;
                    if (null == x)
                    {
                        items.Add(e.Path, e);
                        QueueNotification(new SubscriptionEventArgs(e, e.Value, e.Sender));
                    }
                    else
                    {
                        // The previous value is captured before SetValue so the Change event can
                        // report it.
                        object o = x.Value;
                        ((IEntry)x).SetValue(e.Value);
                        ((IEntry)e).CloneAttributes(x);
                        QueueNotification(new SubscriptionEventArgs(e, e.Value, SubscriptionNotification.Change, o, e.Sender));
                    }
                }

                // Remove anything that wasn't touched
                ICollection transients = FindTransients(id);
                // Removals are collected first because a Hashtable can't be modified while it is
                // enumerated. Untouched entries found among the transients are re-marked touched
                // and kept.
                ArrayList prunables = new ArrayList();
                foreach (DictionaryEntry de in items)
                {
                    x = de.Value as Entry;
                    if (!((IEntry)x).Touched)
                    {
                        bool match = true;
                        foreach (Entry e in transients)
                            if (Object.ReferenceEquals(e, x))
                            {
                                match = false;
                                break;
                            }
                        if (match)
                            prunables.Add(de.Value);
                        else
                            ((IEntry)x).Touched = true;
                    }
                }

                foreach (Entry e in prunables)
                {
                    items.Remove(e.Path);
                    QueueNotification(new SubscriptionEventArgs(e, null, SubscriptionNotification.Remove, e.Value, id));
                }
            }
        }

        /// <summary>
        /// First collects the paths whose ".transient" attribute holds a Guid equal to id; non-Guid
        /// values are skipped through the caught cast. Then it returns every entry at or below one
        /// of those paths.
        /// </summary>
        protected ICollection FindTransients(Guid id)
        {
            ArrayList p = new ArrayList();
            Entry e;
            lock (items.SyncRoot)
            {
                foreach (DictionaryEntry de in items)
                {
                    e = de.Value as Entry;
                    if (e.DefinesAttribute(AttributeNames.Transient))
                        try
                        {
                            Guid g = (Guid)e.Attributes[AttributeNames.Transient];
                            if (id == g)
                                p.Add(e.Path);
                        }
                        catch (InvalidCastException) { }
                }

                ArrayList x = new ArrayList();
                foreach (DictionaryEntry de in items)
                    foreach (string s in p)
                    {
                        Entry y = de.Value as Entry;
                        // Requires a prefix followed by the end or '/', so transient "/a/b" covers
                        // "/a/b" and "/a/b/c" but not "/a/bc".
                        if (y.Path.StartsWith(s))
                            if (y.Path.Length == s.Length || '/' == y.Path[s.Length])
                            {
                                x.Add(y);
                                break;
                            }
                    }

                return x;
            }
        }

        /// <summary>
        /// Removes each given entry by its path and queues a Remove event with an empty sender.
        /// </summary>
        protected void Prune(IEnumerable e)
        {
            lock (items.SyncRoot)
            {
                foreach (Entry n in e)
                {
                    items.Remove(n.Path);
                    QueueNotification(new SubscriptionEventArgs(n, null, SubscriptionNotification.Remove, n.Value, Guid.Empty));
                }
            }
        }

        /// <summary>
        /// Disposes the queue, then every IDisposable entry value, empties the table, and asks each
        /// subscriber to Dissociate before clearing the list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                notifQ.Dispose();
                if (null != items)
                {
                    lock(items.SyncRoot)
                    {
                        // The emptied Hashtable is put back, so items and SyncRoot stay valid
                        // after disposal.
                        Hashtable tmp = items;
                        items = null;
                        foreach (DictionaryEntry de in tmp)
                        {
                            IDisposable dd = (de.Value as Entry).Value as IDisposable;
                            if (null != dd)
                                dd.Dispose();
                        }
                        tmp.Clear();
                        items = tmp;
                    }
                }

                lock (subscriptions.SyncRoot)
                {
                    foreach (INotifiable n in subscriptions)
                        n.Dissociate(this);
                    subscriptions.Clear();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The same object the dictionary locks for entry changes; callers can hold it across
        /// several calls.
        /// </summary>
        [Browsable(false)]
        public object SyncRoot { get { return this.items.SyncRoot; } }

        /// <summary>
        /// Hook for subclasses, called after the subscription list changes and outside its lock.
        /// </summary>
        protected virtual void OnUpdateSubscription(INotifiable n, SubscriptionNotification r) { }

        /// <summary>
        /// An enabled subscriber is added (Add) or was already present (Change). A disabled one
        /// that was present is removed (Remove). A disabled subscriber that was absent changes
        /// nothing and doesn't fire the hook.
        /// </summary>
        void ISubscribable.UpdateSubscription(INotifiable n)
        {
            bool fireEvent = false;
            SubscriptionNotification reason = SubscriptionNotification.Add;

            lock (subscriptions.SyncRoot)
            {
                if (n.Enabled)
                {
                    fireEvent = true;
                    if (!subscriptions.Contains(n))
                        subscriptions.Add(n);
                    else
                        reason = SubscriptionNotification.Change;
                }
                else if (subscriptions.Contains(n))
                {
                    subscriptions.Remove(n);
                    reason = SubscriptionNotification.Remove;
                    fireEvent = true;
                }
            }

            if (fireEvent)
                OnUpdateSubscription(n, reason);
        }

        protected object this[Path p]
        {
            get
            {
                // A pattern returns a lazy single-pass enumerator over the live table; no lock is
                // held while the caller enumerates.
                if (p.IsPattern)
                    return new Enumerator(p, items.GetEnumerator());
                else
                {
                    // Plain lookup by root. A missing attribute yields null, and an attribute not
                    // on the entry is searched in its ancestors. For data access, an index applies
                    // only to Vector values; other values are returned as they are. A missing
                    // entry throws IndexOutOfRangeException.
                    Entry e = items[p.Root] as Entry;

                    // Attribute access
                    if (p.HasAttributeName)
                        if (null != e && e.DefinesAttribute(p.AttributeName))
                            return e.Attributes[p.AttributeName];
                        else
                        {
                            // Walks up the ancestors, nearest first. For root "/a/b/c" it checks
                            // "/a/b", then "/a", and stops before index 0, so "/" itself is never
                            // checked.
                            for (int i = p.Root.LastIndexOf('/'); i > 0; i = p.Root.LastIndexOf('/', i - 1))
                            {
                                string parent = p.Root.Substring(0, i);
                                e = items[parent] as Entry;
                                if (null != e && e.DefinesAttribute(p.AttributeName))
                                    return e.Attributes[p.AttributeName];
                            }
                            return null;
                        }

                    // Data access
                    if (null != e)
                        if (p.HasIndex)
                            if (!e.IsVector)
                                return e.Value;
                            else
                                return ((IVector)e.Value).GetEntry(p.Index, p.IndexedFromEnd);
                        else
                            return e.Value;
                    else
                        throw new IndexOutOfRangeException(p.ToString() + " not in dictionary.");
                }
            }
        }

        /// <summary>
        /// Writes under the items lock in four cases: attribute by pattern, attribute on one path,
        /// value by pattern, and value on one path. Each records sender on the entries it changes
        /// and queues an event with the old and new values.
        /// </summary>
        protected object this[Path p, Guid sender]
        {
            set
            {
                Entry e;
                IEntry ie;
                bool defined;
                object oldvalue;

                lock (items.SyncRoot)
                {
                    // Set an attribute on newly-found paths only
                    if (p.HasAttributeName)
                    {
                        // Sets the attribute on every matching entry; a null value removes it, and
                        // the event reports whether it was defined before.
                        if (p.IsPattern)
                            foreach (DictionaryEntry de in items)
                            {
                                e = de.Value as Entry;
                                if (p ^ e)
                                {
                                    ie = e;
                                    defined = e.DefinesAttribute(p.AttributeName);
                                    oldvalue = (defined) ? e.Attributes[p.AttributeName] : null;
                                    ie.SetAttribute(p.AttributeName, value);
                                    ie.Sender = sender;
                                    QueueNotification(new SubscriptionEventArgs(e, p.AttributeName, value, defined, oldvalue, sender));
                                }
                            }
                        else
                        {
                            // For a missing entry, creates one holding only this attribute, queues
                            // its creation event with a null value, and stores it before the
                            // attribute event is queued.
                            e = items[p.Root] as Entry;
                            ie = e;
                            defined = false;
                            oldvalue = null;
                            if (null != ie)
                            {
                                defined = e.DefinesAttribute(p.AttributeName);
                                oldvalue = (defined) ? e.Attributes[p.AttributeName] : null;
                                ie.SetAttribute(p.AttributeName, value);
                            }
                            else
                            {
                                ie = new Entry(p.Root);
                                ie.SetAttribute(p.AttributeName, value);
                                QueueNotification(new SubscriptionEventArgs(ie as Entry, null, sender));
                                items.Add(p.Root, ie);
                            }
                            ie.Sender = sender;
                            QueueNotification(new SubscriptionEventArgs(ie as Entry, p.AttributeName, value, defined, oldvalue, sender));
                        }
                    }
                    // Changing value components
                    else if (p.IsPattern)
                    {
                        // Writes into the vector of each matching entry; matches whose value isn't
                        // a Vector are skipped. Each event reports the index used and whether the
                        // write appended.
                        if (p.HasIndex)
                        {
                            Vector v;
                            int ix;
                            bool added;
                            object oldVal;
                            foreach (DictionaryEntry de in items)
                            {
                                e = de.Value as Entry;
                                if (p ^ e)
                                {
                                    v = e.Value as Vector;
                                    if (null != v)
                                    {
                                        ix = ((IVector)v).SetEntry(p.Index, p.IndexedFromEnd, value, out added, out oldVal);
                                        ie = e;
                                        ie.Sender = sender;
                                        QueueNotification(new SubscriptionEventArgs(e, ix, value, (added) ? SubscriptionNotification.Add : SubscriptionNotification.Change, !added, oldVal, sender));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Entries marked ".nostore" keep their stored value, but the Change
                            // event still carries the new value, so subscribers see it without it
                            // being stored.
                            foreach (DictionaryEntry de in items)
                            {
                                e = de.Value as Entry;
                                if (p ^ e)
                                {
                                    ie = e;
                                    oldvalue = e.Value;
                                    if (!(ie.NoStore)) ie.SetValue(value);
                                    ie.Sender = sender;
                                    QueueNotification(new SubscriptionEventArgs(e, value, SubscriptionNotification.Change, oldvalue, sender));
                                }
                            }
                        }
                    }
                    else
                    {
                        // A single path: update the entry if it exists, otherwise create it.
                        e = items[p.Root] as Entry;
                        // See if the path exists
                        if (null != e)
                        {
                            bool added;
                            ie = e;
                            ie.Sender = sender;
                            // Changing a sequence value, so adapt
                            if (p.HasIndex)
                            {
                                // Writing by index to a non-vector value first replaces it with an
                                // empty Vector and queues that change, so the indexed write has a
                                // list to go into.
                                if (!e.IsVector)
                                {
                                    oldvalue = e.Value;
                                    ie.SetValue(new Vector());
                                    QueueNotification(new SubscriptionEventArgs(e, e.Value, SubscriptionNotification.Change, oldvalue, sender));
                                }
                                int ix = (e.Value as IVector).SetEntry(p.Index, p.IndexedFromEnd, value, out added, out oldvalue);
                                if (added)
                                    QueueNotification(new SubscriptionEventArgs(e, ix, value, SubscriptionNotification.Add, false, null, sender));
                                else
                                    QueueNotification(new SubscriptionEventArgs(e, ix, value, SubscriptionNotification.Change, true, oldvalue, sender));
                            }
                            // Just changing a simple path
                            else
                            {
                                oldvalue = e.Value;
                                if (!(ie.NoStore)) ie.SetValue(value);
                                QueueNotification(new SubscriptionEventArgs(e, value, SubscriptionNotification.Change, oldvalue, sender));
                            }
                        }
                        // If not, create it
                        else
                        {
                            // A new entry with an index gets a new Vector, and the value is
                            // inserted at the clamped position, which is 0 for an empty vector.
                            // Both the creation and the element Add are queued.
                            e = new Entry(p.Root);
                            ie = e;
                            ie.Sender = sender;
                            if (p.HasIndex)
                            {
                                Vector v = new Vector();
                                ie.SetValue(v);
                                QueueNotification(new SubscriptionEventArgs(e, v, sender));
                                int ix = ((IVector)v).AddEntry(p.Index, p.IndexedFromEnd, value);
                                QueueNotification(new SubscriptionEventArgs(e, ix, value, SubscriptionNotification.Add, false, null, sender));
                            }
                            else
                            {
                                if (!(ie.NoStore)) ie.SetValue(value);
                                QueueNotification(new SubscriptionEventArgs(e, value, sender));
                            }
                            items.Add(e.Path, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like the setter, except that indexed writes insert rather than replace, and value writes
        /// ignore ".nostore". Attribute paths are handed to the setter.
        /// </summary>
        protected void Add(Path p, object value, Guid sender)
        {
            Entry e;
            IEntry ie;
            IVector v;
            int ix;

            lock (items.SyncRoot)
            {
                // The setter takes the same lock again, which Monitor allows on the same thread.
                if (p.HasAttributeName)
                {
                    // Add doesn't change attributes, just sets
                    this[p, sender] = value;
                    return;
                }
                else if (p.IsPattern)
                {
                    if (p.HasIndex)
                    {
                        // Inserts into the vector of each matching entry. Sender is recorded on
                        // every match, even when its value isn't a Vector.
                        foreach (DictionaryEntry de in items)
                        {
                            e = de.Value as Entry;
                            if (p ^ e)
                            {
                                ie = e;
                                ie.Sender = sender;
                                v = e.Value as IVector;
                                if (null != v)
                                {
                                    ix = v.AddEntry(p.Index, p.IndexedFromEnd, value);
                                    QueueNotification(new SubscriptionEventArgs(e, ix, value, SubscriptionNotification.Add, false, null, sender));
                                }
                            }
                        }
                    }
                    else
                    {
                        object oldvalue;
                        foreach (DictionaryEntry de in items)
                        {
                            e = de.Value as Entry;
                            if (p ^ e)
                            {
                                ie = e;
                                ie.Sender = sender;
                                oldvalue = e.Value;
                                ie.SetValue(value);
                                QueueNotification(new SubscriptionEventArgs(e, value, SubscriptionNotification.Change, oldvalue, sender));
                            }
                        }
                    }
                }
                else
                {
                    e = items[p.Root] as Entry;
                    // See if the path exists
                    object oldvalue;
                    if (null != e)
                    {
                        ie = e;
                        ie.Sender = sender;
                        if (p.HasIndex)
                        {
                            // Unlike the setter, no separate change event is queued when a
                            // non-vector value is replaced by a Vector here.
                            if (!e.IsVector)
                                ie.SetValue(new Vector());

                            ix = (e.Value as IVector).AddEntry(p.Index, p.IndexedFromEnd, value);
                            QueueNotification(new SubscriptionEventArgs(e, ix, value, SubscriptionNotification.Add, false, null, sender));
                        }
                        else
                        {
                            oldvalue = e.Value;
                            ie.SetValue(value);
                            QueueNotification(new SubscriptionEventArgs(e, value, SubscriptionNotification.Change, oldvalue, sender));
                        }
                    }
                    else
                    {
                        // Creates the entry, stores it, then queues its creation event and, for
                        // indexed paths, the element Add.
                        e = new Entry(p.Root);
                        ie = e;
                        ie.Sender = sender;
                        if (p.HasIndex)
                        {
                            v = new Vector();
                            ie.SetValue(v);
                            ix = v.AddEntry(p.Index, p.IndexedFromEnd, value);
                            items.Add(e.Path, e);
                            QueueNotification(new SubscriptionEventArgs(e, v, sender));
                            QueueNotification(new SubscriptionEventArgs(e, ix, value, SubscriptionNotification.Add, false, null, sender));
                        }
                        else
                        {
                            ie.SetValue(value);
                            items.Add(e.Path, e);
                            QueueNotification(new SubscriptionEventArgs(e, value, sender));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the entries matching p, then removes the attribute, the vector element, or the
        /// whole entry, depending on what p addresses. Each change is queued with sender.
        /// </summary>
        protected void Remove(Path p, Guid sender)
        {
            ArrayList matches = new ArrayList();
            Entry e;
            IEntry ie;

            lock (items.SyncRoot)
            {
                // Matches are collected first because entries may be removed from the Hashtable
                // below. A plain path matches by comparing roots rather than by key lookup.
                foreach (DictionaryEntry de in items)
                {
                    e = de.Value as Entry;
                    if (p ^ e)
                        matches.Add(e);
                }

                // Clears the attribute on each match, reporting whether it was defined and its old
                // value.
                if (p.HasAttributeName)
                {
                    bool defined;
                    object oldval;
                    foreach (object o in matches)
                    {
                        e = o as Entry;
                        ie = o as IEntry;
                        defined = e.DefinesAttribute(p.AttributeName);
                        oldval = (defined) ? e.Attributes[p.AttributeName] : null;
                        ie.ClearAttribute(p.AttributeName);
                        ie.Sender = sender;
                        QueueNotification(new SubscriptionEventArgs(o as Entry, p.AttributeName, null, defined, oldval, sender));
                    }
                }
                else if (p.HasIndex)
                {
                    // Removes one element from each matching Vector; non-vectors are skipped, and
                    // empty vectors queue no event.
                    Vector v;
                    bool removed;
                    int ix;
                    object oldval;

                    foreach (Entry x in matches)
                    {
                        v = x.Value as Vector;
                        if (null == v)
                            continue;
                        ix = ((IVector)v).RemoveEntry(p.Index, p.IndexedFromEnd, out removed, out oldval);
                        if (removed)
                        {
                            ((IEntry)x).Sender = sender;
                            QueueNotification(new SubscriptionEventArgs(x, ix, null, SubscriptionNotification.Remove, true, oldval, sender));
                        }
                    }
                }
                else
                {
                    // Removes whole entries and reports each one's last value.
                    foreach (Entry x in matches)
                    {
                        items.Remove(x.Path);
                        QueueNotification(new SubscriptionEventArgs(x, null, SubscriptionNotification.Remove, x.Value, sender));
                    }
                }
            }
        }

        /// <summary>
        /// A plain path checks the Hashtable key directly. A pattern scans under the lock until an
        /// entry passes both the glob and the where clause.
        /// </summary>
        protected bool Contains(Path p)
        {
            if (!p.IsPattern)
                return items.ContainsKey(p.Root);
            else
            {
                Entry e;
                lock (items.SyncRoot)
                    foreach (DictionaryEntry de in items)
                    {
                        e = de.Value as Entry;
                        if (p ^ e)
                            return true;
                    }
                return false;
            }
        }

        /// <summary>
        /// Nested and private, so only code inside Dictionary can use it. GetNetworkSafeContents
        /// returns a copy with its contents wrapped as SerializedObject. RevertToUnsafeContents
        /// unwraps them in place on the deserialized instance.
        /// </summary>
        private interface ISerializedObjectAware
        {
            object GetNetworkSafeContents(ComAwareBinaryFormatter fmt);
            void RevertToUnsafeContents(ComAwareBinaryFormatter fmt);
        }

        /// <summary>
        /// Mutators of Entry kept private to Dictionary, so code outside can only read entries.
        /// </summary>
        private interface IEntry
        {
            void SetValue(object value);
            void SetAttribute(string name, object value);
            void ClearAttribute(string name);
            void CloneAttributes(IEntry entry);
            bool Touched { get; set; }
            Guid Sender { get; set; }
            bool NoStore { get; }
        }

        /// <summary>
        /// Position-based operations on Vector. When tail is true, index counts back from Count;
        /// positions are clamped into range, and the position actually used is returned.
        /// </summary>
        private interface IVector
        {
            object GetEntry(int index, bool tail);
            int SetEntry(int index, bool tail, object value, out bool added, out object prevVal);
            int AddEntry(int index, bool tail, object value);
            int RemoveEntry(int index, bool tail, out bool removed, out object lastVal);
        }
    }

}
