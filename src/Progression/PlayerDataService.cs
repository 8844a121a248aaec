using System;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>
    /// Facade over the player's save document.
    /// The rest of the game talks to this class and never to files
    /// or JSON. Threading: every method is main-thread only (JsonUtility and
    /// Application.persistentDataPath are Unity APIs); write through
    /// <see cref="Mutate"/> so the mutation is never lost to a later write.
    /// </summary>
    public static class PlayerDataService
    {
        private static IPlayerDataStore store;
        private static PlayerData data;
        private static PlayerDataDefaults defaults;
        private static bool readOnly;

        /// <summary>Fires after the document changes (mutation or reload).</summary>
        public static event System.Action Changed;

        /// <summary>A human-readable warning when the on-disk save had to be
        /// replaced or was too new to use. Null for a clean load.</summary>
        public static string LoadWarning { get; private set; }

        /// <summary>The live document. Do not keep a reference across
        /// mutations - take a snapshot with <see cref="PlayerData.Clone"/>.</summary>
        public static PlayerData Data
        {
            get { EnsureLoaded(); return data; }
        }

        /// <summary>The backing store. Defaults to a file under
        /// <c>Application.persistentDataPath</c> in production, to an in-memory
        /// store when <c>-elterelTempData</c> or <c>-smoke</c> is on the command
        /// line, and to whatever <see cref="UseStore"/> installs (tests). An active
        /// dev mode uses a file at its own save path.</summary>
        public static IPlayerDataStore Store
        {
            get
            {
                if (store == null)
                {
                    if (UseTemporaryDataFromCommandLine())
                        store = new InMemoryPlayerDataStore();
                    else if (DevMode.IsActive)
                        store = new FilePlayerDataStore(DevMode.SavePath);
                    else
                        store = new FilePlayerDataStore();
                }
                return store;
            }
        }

        /// <summary>The launch grant applied to a freshly created document.
        /// Resolved from the effective catalog unless overridden.</summary>
        public static PlayerDataDefaults Defaults
        {
            // The setter drops the cached document, so the next read builds a fresh document from
            // the new defaults.
            get => defaults ?? (defaults = ItemCatalog.Current.CreateAccountDefaults());
            set { defaults = value; data = null; }
        }

        /// <summary>Swap the store (tests). Drops the cached document so the
        /// next read reloads through the new store.</summary>
        public static void UseStore(IPlayerDataStore newStore, PlayerDataDefaults newDefaults = null)
        {
            store = newStore;
            defaults = newDefaults;
            data = null;
            LoadWarning = null;
            Changed?.Invoke();
        }

        /// <summary>Re-read from the store, discarding the cached document.</summary>
        public static void Reload()
        {
            data = null;
            EnsureLoaded();
            Changed?.Invoke();
        }

        private static void EnsureLoaded()
        {
            // Once cached, the document is reloaded only through Reload, UseStore or the Defaults
            // setter.
            if (data != null) return;

            // A save that arrives corrupt, unreadable or version-unknown must
            // never escape as an exception from a property getter.
            // Anything degraded falls back to fresh defaults.
            LoadWarning = null;
            // Cleared on every load so that a read-only state from a previous store does not
            // outlive a Reload or UseStore.
            readOnly = false;

            IPlayerDataStore activeStore = Store;
            if (!activeStore.TryRead(out var json, out var readError))
            {
                // Unreadable. If there was an error distinguish a genuine
                // first run from a real read failure (permissions, IO).
                if (readError != null)
                {
                    LoadWarning = "Your save could not be read (" + readError + "). Starting a new profile.";
                    // The existing save may still be valid, so this session must not overwrite it.
                    readOnly = true;
                }
                data = Defaults.CreateNew();
                // On a genuine first run the new document is persisted at once, so the next boot
                // reads it instead of creating another one.
                TrySave();
                return;
            }
            PlayerData parsed = null;
            // JsonUtility throws on malformed text. Its message becomes the quarantine reason.
            try { parsed = JsonUtility.FromJson<PlayerData>(json); }
            catch (Exception ex) { readError = ex.Message; }

            // A missing version field deserialises to 0, so a document without one counts as
            // damaged.
            if (parsed == null || parsed.version <= 0)
            {
                // Garbled JSON, missing version, or non-object top level.
                activeStore.QuarantineCorrupt(readError ?? "unrecognised data");
                LoadWarning = "Your save was damaged and has been reset (a copy was kept next to it).";
                Debug.LogWarning("[ElteRel] " + LoadWarning + " Store: " + activeStore.Describe);
                data = Defaults.CreateNew();
                TrySave();
                return;
            }
            // Version 1 is the only schema this build knows.
            if (parsed.version > 1)
            {
                // Written by a newer build. Running it read-only keeps the
                // newer save intact; overwriting it would be irreversible.
                LoadWarning = "This save comes from a newer version of ElteRel; progress made now will not be saved.";
                Debug.LogWarning("[ElteRel] " + LoadWarning);
                readOnly = true;
            }
            else
            {
                Migrate(parsed);
            }
            // Normalisation also runs on a read-only document so this session works with valid
            // values, but those fixes are never written.
            bool changed = PlayerDataValidator.Normalize(parsed, Defaults);
            data = parsed;
            // Persist normalisation fixes so the next boot does not repeat them.
            if (changed && !readOnly) TrySave();
        }

        /// <summary>Version-to-version migration. Version 1 is the first
        /// schema, so this only raises the version to at least 1.</summary>
        private static void Migrate(PlayerData document)
        {
            if (document.version < 1) document.version = 1;
        }

        /// <summary>Transactional write path. The closure receives a deep copy;
        /// the copy is normalised and committed only when the closure returns
        /// true, so a half-applied change can never reach disk. Throwing or
        /// returning false rolls back (the cached document is untouched).</summary>
        public static bool Mutate(Func<PlayerData, bool> change)
        {
            EnsureLoaded();
            // The closure edits a clone, so a rollback needs no undo: the cached document was
            // never touched.
            var copy = data.Clone();
            bool applied;
            try { applied = change(copy); }
            catch (Exception ex)
            {
                // Roll back on a surprise exception too, and surface it once
                // so it is not swallowed silently.
                Debug.LogException(ex);
                return false;
            }
            if (!applied) return false;

            // Normalize's result is not needed here, because a committed mutation is saved either
            // way.
            PlayerDataValidator.Normalize(copy, Defaults);
            data = copy;
            TrySave();
            // Changed fires even when TrySave skipped the write or only logged a failure. The
            // in-memory document still holds the change.
            Changed?.Invoke();
            return true;
        }

        private static void TrySave()
        {
            // A future-version save stays read-only for this session so the
            // newer build's data is not destroyed.
            if (readOnly) return;
            // Write failures are logged, not thrown, so a committed Mutate returns true even when
            // the disk write failed.
            try { Store.Write(JsonUtility.ToJson(data, prettyPrint: true)); }
            catch (Exception ex) { Debug.LogWarning("[ElteRel] Saving progress failed: " + ex.Message); }
        }

        private static bool UseTemporaryDataFromCommandLine()
        {
            foreach (var argument in Environment.GetCommandLineArgs())
            {
                // Either flag keeps this session's progress in memory only.
                if (argument == "-elterelTempData" || argument == "-smoke") return true;
            }
            return false;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads. It clears state and subscribers
        /// left over from a previous play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            store = null;
            data = null;
            defaults = null;
            readOnly = false;
            LoadWarning = null;
            Changed = null;
        }
    }

    /// <summary>In-memory store for tests. Exposes the raw text so tests can
    /// assert exactly what the game would have written to disk.</summary>
    public sealed class InMemoryPlayerDataStore : IPlayerDataStore
    {
        public string Json;
        public int Writes { get; private set; }
        public string QuarantinedJson { get; private set; }

        public InMemoryPlayerDataStore(string json = null) { Json = json; }

        public bool TryRead(out string json, out string error)
        {
            json = Json;
            error = null;
            // An empty string reads as no save with no error, which is the same as a first run.
            return !string.IsNullOrEmpty(Json);
        }

        public void Write(string json) { Json = json; Writes++; }

        /// <summary>
        /// The reason is not kept. Only the current text is copied.
        /// </summary>
        public void QuarantineCorrupt(string reason) { QuarantinedJson = Json; }

        public string Describe => "in-memory";
    }
}
