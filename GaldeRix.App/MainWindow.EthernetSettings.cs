/*
 * Keeps three per-MAC stores in step: the live registry _ethernetInventory, the persistent catalog
 * _ethernetInventoryCatalog of EthernetClockInventoryEntry objects, and _ethernetMetadata, which
 * holds names, site labels, hidden flags and write tokens. Each lookup by MAC goes through
 * NormalizeEthernetMacKey, so differently formatted strings for one device reach the same entry.
 * Incoming records are merged into an entry's last-known record, and metadata is copied from
 * catalog to dictionary or back. Legacy settings modules fill only blank catalog fields. The
 * catalog can seed the live registry or be saved through _settingsStore as a schema-version-2
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow
{
    /// <summary>
    /// The live registry is updated first, then the catalog. Only the catalog step can write to
    /// disk, and only when persistInventory is true.
    /// </summary>
    private void UpsertEthernetModuleRecord(EthernetModuleRecord record, bool persistInventory = false)
    {
        _ethernetInventory.Upsert(record);
        UpsertEthernetInventoryCatalogRecord(record, persistInventory);
    }

    private void UpsertEthernetInventoryCatalogRecord(EthernetModuleRecord record, bool persist = false)
    {
        // A record whose MAC normalizes to blank stops here, so it never reaches the catalog.
        // UpsertEthernetModuleRecord has already put it in the live registry, though.
        var key = NormalizeEthernetMacKey(record.MacAddress);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        var entry = GetOrCreateEthernetInventoryEntry(key);
        // MergeModuleRecord combines the stored last-known record with the incoming one.
        // Afterwards the MAC is forced back to the normalized key so the record matches its
        // dictionary key, and a blank display name falls back to that key.
        entry.LastKnownRecord = EthernetClockInventoryMerge.MergeModuleRecord(entry.LastKnownRecord, record);
        entry.LastKnownRecord.MacAddress = key;
        if (string.IsNullOrWhiteSpace(entry.LastKnownRecord.DisplayName))
        {
            entry.LastKnownRecord.DisplayName = key;
        }

        // A record without LastSeenUtc leaves every timestamp as it was. FirstSeenUtc is set only
        // while it is still null, so it keeps the first value ever recorded, while LastSeenUtc
        // follows each later call.
        if (record.LastSeenUtc.HasValue)
        {
            entry.FirstSeenUtc ??= record.LastSeenUtc;
            entry.LastSeenUtc = record.LastSeenUtc;
            entry.LastKnownRecord.LastSeenUtc = record.LastSeenUtc;
        }

        // Metadata is refreshed after every merge so _ethernetMetadata mirrors this entry's name,
        // label, hidden flag and token.
        SyncMetadataFromInventoryEntry(key, entry);
        if (persist)
        {
            PersistEthernetInventorySync();
        }
    }

    /// <summary>
    /// A new entry starts with MacAddress and DisplayName both set to the normalized key. An
    /// existing entry whose record has a blank MAC gets the key written back.
    /// </summary>
    private EthernetClockInventoryEntry GetOrCreateEthernetInventoryEntry(string macAddress)
    {
        var key = NormalizeEthernetMacKey(macAddress);
        if (!_ethernetInventoryCatalog.TryGetValue(key, out var entry))
        {
            entry = new EthernetClockInventoryEntry
            {
                LastKnownRecord = new EthernetModuleRecord
                {
                    MacAddress = key,
                    DisplayName = key
                }
            };
            _ethernetInventoryCatalog[key] = entry;
        }

        if (string.IsNullOrWhiteSpace(entry.LastKnownRecord.MacAddress))
        {
            entry.LastKnownRecord.MacAddress = key;
        }

        return entry;
    }

    private EthernetClockInventoryEntry GetEthernetInventoryEntry(string macAddress)
    {
        var key = NormalizeEthernetMacKey(macAddress);
        // Returns null for an unknown MAC instead of creating an entry.
        return _ethernetInventoryCatalog.TryGetValue(key, out var entry) ? entry : null;
    }

    /// <summary>
    /// Builds a detached list. Each record is cloned with its entry's LastSeenUtc and blank MACs
    /// are dropped. The list is sorted newest first, with never-seen modules last through
    /// DateTimeOffset.MinValue, and ties are ordered by MAC ignoring case.
    /// </summary>
    private IReadOnlyList<EthernetModuleRecord> GetEthernetInventoryCatalogSnapshot() =>
        _ethernetInventoryCatalog.Values
            .Select(x => EthernetClockInventoryMerge.CloneModuleRecord(x.LastKnownRecord, x.LastSeenUtc))
            .Where(x => !string.IsNullOrWhiteSpace(x.MacAddress))
            .OrderByDescending(x => x.LastSeenUtc ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.MacAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private void SyncMetadataFromInventoryEntry(string key, EthernetClockInventoryEntry entry)
    {
        // An entry with no name, no label, no token and not hidden loses its metadata row rather
        // than keeping an empty one. As a result, _ethernetMetadata only holds devices that carry
        // some setting.
        if (string.IsNullOrWhiteSpace(entry.FriendlyName) &&
            string.IsNullOrWhiteSpace(entry.SiteLabel) &&
            !entry.Hidden &&
            string.IsNullOrWhiteSpace(entry.WriteToken))
        {
            _ethernetMetadata.Remove(key);
            return;
        }

        // Null strings are stored as empty strings.
        _ethernetMetadata[key] = new EthernetModuleMetadata
        {
            FriendlyName = entry.FriendlyName ?? string.Empty,
            SiteLabel = entry.SiteLabel ?? string.Empty,
            Hidden = entry.Hidden,
            WriteToken = entry.WriteToken ?? string.Empty,
            WriteTokenUpdatedUtc = entry.WriteTokenUpdatedUtc
        };
    }

    /// <summary>
    /// Works in the opposite direction to SyncMetadataFromInventoryEntry and creates the catalog
    /// entry if needed. A MAC without metadata is left alone. All five fields are overwritten, so
    /// empty metadata values clear the entry's values.
    /// </summary>
    private void SyncInventoryEntryFromMetadata(string macAddress)
    {
        var key = NormalizeEthernetMacKey(macAddress);
        if (!_ethernetMetadata.TryGetValue(key, out var meta))
        {
            return;
        }

        var entry = GetOrCreateEthernetInventoryEntry(key);
        entry.FriendlyName = meta.FriendlyName ?? string.Empty;
        entry.SiteLabel = meta.SiteLabel ?? string.Empty;
        entry.Hidden = meta.Hidden;
        entry.WriteToken = meta.WriteToken ?? string.Empty;
        entry.WriteTokenUpdatedUtc = meta.WriteTokenUpdatedUtc;
    }

    private void SyncAllMetadataFromInventoryCatalog()
    {
        foreach (var pair in _ethernetInventoryCatalog)
        {
            SyncMetadataFromInventoryEntry(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Legacy values only fill catalog fields that are still blank, and they are trimmed. Hidden
    /// can only change from false to true, and a token brings its timestamp with it.
    /// </summary>
    private void MergeLegacySettingsModulesIntoInventoryCatalog(EthernetSettings ethernet)
    {
        var changed = false;
        foreach (var pair in ethernet.Modules)
        {
            // Blank keys and null module values are skipped.
            if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value is null)
            {
                continue;
            }

            var key = NormalizeEthernetMacKey(pair.Key);
            var entry = GetOrCreateEthernetInventoryEntry(key);
            if (string.IsNullOrWhiteSpace(entry.LastKnownRecord.MacAddress))
            {
                entry.LastKnownRecord = new EthernetModuleRecord
                {
                    MacAddress = key,
                    DisplayName = key
                };
            }

            if (string.IsNullOrWhiteSpace(entry.FriendlyName) &&
                !string.IsNullOrWhiteSpace(pair.Value.FriendlyName))
            {
                entry.FriendlyName = pair.Value.FriendlyName.Trim();
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(entry.SiteLabel) &&
                !string.IsNullOrWhiteSpace(pair.Value.SiteLabel))
            {
                entry.SiteLabel = pair.Value.SiteLabel.Trim();
                changed = true;
            }

            if (!entry.Hidden && pair.Value.Hidden)
            {
                entry.Hidden = true;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(entry.WriteToken) &&
                !string.IsNullOrWhiteSpace(pair.Value.WriteToken))
            {
                entry.WriteToken = pair.Value.WriteToken.Trim();
                entry.WriteTokenUpdatedUtc = pair.Value.WriteTokenUpdatedUtc;
                changed = true;
            }
        }

        // Metadata is resynced and the catalog saved only if some field was filled. Merging the
        // same legacy settings again therefore writes nothing, and entries created above without
        // any filled field are not saved by this call.
        if (changed)
        {
            SyncAllMetadataFromInventoryCatalog();
            PersistEthernetInventorySync();
        }
    }

    private void SeedLiveRegistryFromInventoryCatalog()
    {
        foreach (var pair in _ethernetInventoryCatalog)
        {
            // The catalog key is passed to the clone as well. Clones that still come back with a
            // blank MAC are not pushed into the live registry.
            var snapshot = EthernetClockInventoryMerge.CloneModuleRecord(
                pair.Value.LastKnownRecord,
                pair.Value.LastSeenUtc,
                pair.Key);
            if (!string.IsNullOrWhiteSpace(snapshot.MacAddress))
            {
                _ethernetInventory.Upsert(snapshot);
            }
        }
    }

    private void PersistEthernetInventorySync()
    {
        // The document written to disk always includes write tokens.
        _settingsStore.SaveSync(_ethernetInventoryPath, CreateEthernetInventoryDocument(includeWriteTokens: true));
    }

    private EthernetClockInventoryDocument CreateEthernetInventoryDocument(bool includeWriteTokens)
    {
        // The exported dictionary uses a case-insensitive comparer, and each entry goes through
        // CloneInventoryEntryForExport with the includeWriteTokens choice.
        return new EthernetClockInventoryDocument
        {
            SchemaVersion = 2,
            Modules = _ethernetInventoryCatalog.ToDictionary(
                x => x.Key,
                x => CloneInventoryEntryForExport(x.Key, x.Value, includeWriteTokens),
                StringComparer.OrdinalIgnoreCase)
        };
    }
}
