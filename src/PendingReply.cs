/*
 * Collects one server's status reply, which may come in several packets, each tagged with a
 * queryid of the form "id.part", with the last part also carrying a final key. Add parses each
 * packet, checks that its id matches the first one seen, and stores its pairs by part number. The
 * reply is complete once the final part is known and every part up to it has arrived; Pairs then
 * joins them in part order.
 */
using System;
using System.Collections.Generic;

namespace JalsaNex
{
    public sealed class PendingReply
    {
        public enum Result { Waiting, Complete, Invalid }

        const int MaxParts = 32;

        string queryId;
        int lastPart;
        readonly SortedDictionary<int, List<KeyValuePair<string, string>>> parts = new SortedDictionary<int, List<KeyValuePair<string, string>>>();
        public readonly long Sent;
        public int Ping = -1;

        public PendingReply(long sent) { Sent = sent; }

        public Result Add(string packet, long now)
        {
            List<KeyValuePair<string, string>> pairs = GameSpy.ParsePairs(packet);
            // A packet without a queryid counts as part 1 with an empty id.
            int part = 1;
            bool final = false;
            string id = "";
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                if (pair.Key.Equals("final", StringComparison.OrdinalIgnoreCase)) final = true;
                else if (pair.Key.Equals("queryid", StringComparison.OrdinalIgnoreCase))
                {
                    int dot = pair.Value.IndexOf('.');
                    if (dot < 0 || !int.TryParse(pair.Value.Substring(dot + 1), out part) || part < 1 || part > MaxParts) return Result.Invalid;
                    id = pair.Value.Substring(0, dot);
                }
            }
            // Every packet must carry the same id as the first accepted one.
            if (queryId != null && id != queryId) return Result.Invalid;
            queryId = id;
            // Ping is the time to the first packet that passes the id check.
            if (Ping < 0) Ping = (int)(now - Sent);

            // A repeated part is ignored, not counted twice.
            if (parts.ContainsKey(part)) return Result.Waiting;
            if (final)
            {
                if (lastPart != 0) return Result.Invalid;
                // A second final part, or a part already stored beyond the final one, makes the
                // reply invalid.
                foreach (int seen in parts.Keys) if (seen > part) return Result.Invalid;
                lastPart = part;
            }
            else if (lastPart != 0 && part > lastPart) return Result.Invalid;

            parts.Add(part, pairs);
            // Parts are unique and none exceed lastPart, so a count equal to lastPart means all of
            // 1 to lastPart are here; part 2 marked final followed by part 1 completes it.
            return lastPart != 0 && parts.Count == lastPart ? Result.Complete : Result.Waiting;
        }

        public List<KeyValuePair<string, string>> Pairs()
        {
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            // The sorted dictionary hands back the parts in part order, whatever order they
            // arrived in.
            foreach (List<KeyValuePair<string, string>> part in parts.Values) all.AddRange(part);
            return all;
        }
    }
}
