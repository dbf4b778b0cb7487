// Part of SqlServerStandIn, the stand-in for SQL Server: the replies it answers with.
//
// Replies file format, one keyword a line; blank lines and lines starting with # are skipped:
//   when TEXT               a reply for requests whose text (batch text, procedure name, or the
//                           statement of sp_executesql) contains TEXT; the first match answers
//   once                    the reply answers once, then gives way to the next match
//   columns NAME TYPE, ...  a result set; TYPE is int, bigint, bit, datetime or nvarchar
//   row VALUE | VALUE ...   a row of that result set; NULL is a null value
//   affected N              the count of rows affected
//   output @NAME = VALUE    the value of an output parameter
//   error NUMBER MESSAGE    an error with its number
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraNix.Stubs
{
    public class Reply
    {
        public string When { get; set; }
        public bool Once { get; set; }
        public List<TdsField> Columns { get; set; }
        public List<object[]> Rows { get; } = new List<object[]>();
        public long? Affected { get; set; }
        public Dictionary<string, string> Outputs { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public int? ErrorNumber { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class Replies
    {
        private readonly List<Reply> _replies = new List<Reply>();

        public void Add(string text)
        {
            var added = new List<Reply>();
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { ' ' }, 2);
                string rest = parts.Length > 1 ? parts[1].Trim() : "";
                Reply reply = added.LastOrDefault();
                switch (parts[0])
                {
                    case "when": added.Add(new Reply { When = rest }); break;
                    case "once": reply.Once = true; break;
                    case "columns":
                        reply.Columns = rest.Split(',').Select(c => c.Trim().Split(' '))
                            .Select(c => new TdsField { Name = c[0], Type = c[1].ToLowerInvariant() }).ToList();
                        break;
                    case "row":
                        var cells = rest.Split('|').Select(c => c.Trim()).ToArray();
                        reply.Rows.Add(reply.Columns.Select((c, i) => TdsValues.Parse(c.Type, cells[i])).ToArray());
                        break;
                    case "affected": reply.Affected = long.Parse(rest); break;
                    case "output":
                        var output = rest.Split(new[] { '=' }, 2);
                        reply.Outputs[output[0].Trim()] = output[1].Trim();
                        break;
                    case "error":
                        var error = rest.Split(new[] { ' ' }, 2);
                        reply.ErrorNumber = int.Parse(error[0]);
                        reply.ErrorMessage = error.Length > 1 ? error[1] : "";
                        break;
                    default: throw new FormatException($"replies: unknown line '{line}'");
                }
            }
            lock (_replies) _replies.AddRange(added);
        }

        public void Clear()
        {
            lock (_replies) _replies.Clear();
        }

        internal Reply Match(string text)
        {
            lock (_replies)
            {
                var reply = _replies.FirstOrDefault(r => text.IndexOf(r.When, StringComparison.OrdinalIgnoreCase) >= 0);
                if (reply != null && reply.Once)
                    _replies.Remove(reply);
                return reply;
            }
        }
    }
}
