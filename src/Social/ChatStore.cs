using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ElteRel.Social
{
    /// <summary>
    /// Local chat history, one JSON file per account, so whispers survive restarts and
    /// reconnects. Holds the last 100 messages per conversation for at most 7 days,
    /// plus a bounded set of seen ids so a relay redelivery is recognised.
    /// </summary>
    public sealed class ChatStore
    {
        [Serializable]
        private sealed class Conversation
        {
            public string friend = "";
            public int unread;
            public List<ChatMessage> messages = new List<ChatMessage>();
        }

        [Serializable]
        private sealed class StoreData
        {
            public int version = 1;
            public List<Conversation> conversations = new List<Conversation>();
            public List<string> seen = new List<string>();
        }

        /// <summary>
        /// Upper bound on remembered message ids. The oldest are dropped first.
        /// </summary>
        public const int SeenHistory = 400;

        private static readonly IReadOnlyList<ChatMessage> None = new List<ChatMessage>();

        private readonly string path;
        private StoreData data = new StoreData();
        private readonly HashSet<string> seen = new HashSet<string>();

        public string Path => path;

        /// <summary>Clock, so tests can move time instantly.</summary>
        public Func<long> Now = SocialRules.NowUnixMs;

        public ChatStore(string ownerId, bool persist)
        {
            // A non-persisting store keeps path null, so nothing loads and Save never writes.
            if (!persist) return;
            // One file per player (uids contain characters a path cannot).
            string scope;
            // The file name uses the first 12 hex characters of the SHA-1 of the owner id. A null
            // id hashes the same as an empty one.
            using (SHA1 sha = SHA1.Create())
                scope = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ownerId ?? ""))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            path = System.IO.Path.Combine(Application.persistentDataPath, "elterel-chat-" + scope + ".json");
            Load();
        }

        public IReadOnlyList<ChatMessage> Messages(string friend)
        {
            // Reading a conversation may rewrite the file when messages have expired.
            if (Prune()) Save();            // expire old messages every time a conversation opens
            Conversation c = Find(friend);
            return c != null ? c.messages : None;
        }

        /// <summary>Drops messages older than the retention period. True when something
        /// was removed. Runs on load, on add, and whenever a conversation is read.</summary>
        public bool Prune()
        {
            // 604800000 ms = 7 × 24 × 3600 × 1000.
            long cutoff = Now() - 604800000L;   // 7 days
            bool removed = false;
            for (int i = data.conversations.Count - 1; i >= 0; i--)
            {
                var c = data.conversations[i];
                bool fresh = c.messages.TrueForAll(m => m.sentUnixMs >= cutoff);
                // A conversation with no messages is removed here too, and that counts as a
                // change.
                if (fresh && c.messages.Count > 0) continue;
                if (c.messages.Count > 0)
                {
                    c.messages.RemoveAll(m => m.sentUnixMs < cutoff);
                    int incoming = 0;
                    foreach (var m in c.messages) if (m.incoming) incoming++;
                    // Unread can't exceed the incoming messages that remain. 5 unread with 2
                    // incoming left becomes 2.
                    c.unread = Math.Min(c.unread, incoming);
                }
                if (c.messages.Count == 0) data.conversations.RemoveAt(i);
                removed = true;
            }
            return removed;
        }

        public int Unread(string friend) => Find(friend)?.unread ?? 0;

        public int TotalUnread
        {
            get
            {
                int n = 0;
                foreach (var c in data.conversations) n += c.unread;
                return n;
            }
        }

        /// <summary>Whether a message id is remembered (and so always a duplicate).</summary>
        public bool HasSeen(string id) => !string.IsNullOrEmpty(id) && seen.Contains(id);

        /// <summary>
        /// Records a message. False when the id was already seen - the caller must
        /// then treat it as a re-delivery (e.g. still acknowledge it).
        /// </summary>
        public bool Add(string friend, ChatMessage message)
        {
            // A message without an id is refused, because it could never be recognised again.
            if (message == null || string.IsNullOrEmpty(message.id) || seen.Contains(message.id)) return false;
            Prune();
            if (message.sentUnixMs < Now() - 604800000L)
            {
                Remember(message.id);       // dedups a late re-delivery, but never shows it
                Save();
                return false;
            }
            Conversation c = Find(friend);
            if (c == null)
            {
                c = new Conversation { friend = friend };
                data.conversations.Add(c);
            }
            c.messages.Add(message);
            // Keeps the newest 100. At 101 the oldest is dropped, and its id stays in the seen
            // set.
            if (c.messages.Count > 100) c.messages.RemoveRange(0, c.messages.Count - 100);
            if (message.incoming) c.unread++;
            Remember(message.id);
            Save();
            return true;
        }

        public void MarkRead(string friend)
        {
            Conversation c = Find(friend);
            if (c == null || c.unread == 0) return;
            c.unread = 0;
            Save();
        }

        public ChatMessage Get(string friend, string id)
        {
            Conversation c = Find(friend);
            if (c == null) return null;
            foreach (ChatMessage m in c.messages) if (m.id == id) return m;
            return null;
        }

        /// <summary>Records what became of an outgoing message. Local memory only.</summary>
        public void SetDelivery(string friend, string id, bool delivered, bool failed, bool stored = false)
        {
            // Stored only counts while the message is neither delivered nor failed.
            stored &= !delivered && !failed;
            ChatMessage m = Get(friend, id);
            // Incoming messages are never updated, and an unchanged state skips the write.
            if (m == null || m.incoming || (m.delivered == delivered && m.failed == failed && m.stored == stored))
                return;
            m.delivered = delivered;
            m.failed = failed;
            m.stored = stored;
            Save();
        }

        public void Forget(string friend)
        {
            // Seen ids are kept, so a redelivery after Forget is still refused.
            if (data.conversations.RemoveAll(c => c.friend == friend) > 0) Save();
        }

        private Conversation Find(string friend)
        {
            foreach (Conversation c in data.conversations) if (c.friend == friend) return c;
            return null;
        }

        private void Remember(string id)
        {
            seen.Add(id);
            data.seen.Add(id);
            // data.seen is oldest-first, so the excess is removed from the front. At 401 ids, one
            // is dropped.
            if (data.seen.Count <= SeenHistory) return;
            int drop = data.seen.Count - SeenHistory;
            for (int i = 0; i < drop; i++) seen.Remove(data.seen[i]);
            data.seen.RemoveRange(0, drop);
            // Ids of messages still held stay remembered, so trimming never re-admits them.
            foreach (var c in data.conversations) foreach (var m in c.messages) seen.Add(m.id);
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(path)) return;
                StoreData loaded = JsonUtility.FromJson<StoreData>(File.ReadAllText(path));
                if (loaded == null || loaded.conversations == null) return;
                data = loaded;
                if (data.seen == null) data.seen = new List<string>();
                foreach (Conversation c in data.conversations)
                {
                    if (c.messages == null) c.messages = new List<ChatMessage>();
                    // Messages without an id can't be deduplicated; drop them.
                    c.messages.RemoveAll(m => m == null || string.IsNullOrEmpty(m.id));
                    // Messages stored before profanity masking keep their original text on
                    // disk; mask on load so neither the bubble nor replies show a raw word.
                    foreach (ChatMessage m in c.messages) { m.text = SocialRules.CleanChat(m.text); seen.Add(m.id); }
                }
                // Message ids and the saved seen list together rebuild the in-memory set.
                foreach (string id in data.seen) seen.Add(id);
                if (Prune()) Save();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ElteRel][Social] Chat history unreadable, starting empty: " + e.Message);
                // The unreadable file stays on disk until the next Save replaces it.
                data = new StoreData();
            }
        }

        private void Save()
        {
            if (path == null) return;
            try
            {
                // Writing to a temporary file first means a failed serialisation or write leaves
                // the previous history in place.
                File.WriteAllText(path + ".tmp", JsonUtility.ToJson(data));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ElteRel][Social] Couldn't save chat history: " + e.Message);
            }
        }
    }
}
