using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace AldeTor
{
    /// <summary>
    /// Force-fail groups 0..3, created on every peer as the all-down groups are, so that their
    /// replicator ids line up. The check flag and the failed text stay on the master, where the FF
    /// events run.
    /// </summary>
    internal sealed class MELDARIAForceFailManager
    {
        internal const int MaxGroups = 4;

        internal static MELDARIAForceFailManager Current { get; } = new MELDARIAForceFailManager();

        private readonly List<MELDARIAForceFailGroup> _groups = new List<MELDARIAForceFailGroup>();
        private bool _initialized;
        private bool _checkEnabled;
        private string? _gameExpeditionFailedText;

        // The game's expedition-failed text: the only place that touches it.
        private static string ExpeditionFailedText { get => MainMenuGuiLayer.Current.PageExpeditionFail.m_missionFailed_text.text; set => MainMenuGuiLayer.Current.PageExpeditionFail.m_missionFailed_text.SetText(value); }

        private MELDARIAForceFailManager()
        {
        }

        internal void Init()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            GTFO.API.EventAPI.OnManagersSetup += EnsureGroups;
            GTFO.API.LevelAPI.OnBuildStart += ResetUnsynced;
            GTFO.API.LevelAPI.OnLevelCleanup += ResetUnsynced;
            GTFO.API.LevelAPI.OnBuildDone += EnsureGroups;
        }

        internal void ToggleCheck(bool enabled)
        {
            _checkEnabled = enabled;
        }

        internal void AddPlayerToGroup(int slot, int group)
        {
            if (TryGetGroup(group, out MELDARIAForceFailGroup? forceFailGroup))
            {
                forceFailGroup.AddSlot(slot);
            }
        }

        internal bool ToggleCheckOnGroup(int group, bool enabled)
        {
            // A group is defined once a player slot has been added to it.
            if (!TryGetGroup(group, out MELDARIAForceFailGroup? forceFailGroup) || forceFailGroup.Count == 0)
            {
                return false;
            }

            forceFailGroup.Toggle(enabled);
            return true;
        }

        internal void ResetSynced()
        {
            _checkEnabled = false;
            foreach (var group in _groups)
            {
                group.ResetSynced();
            }
        }

        internal void ResetGroupSynced(int group)
        {
            if (TryGetGroup(group, out MELDARIAForceFailGroup? forceFailGroup))
            {
                forceFailGroup.ResetSynced();
            }
        }

        internal void SetExpeditionFailedText(string text)
        {
            // The game's own text is kept from the first replacement until it is put back.
            _gameExpeditionFailedText ??= ExpeditionFailedText;
            ExpeditionFailedText = text;
        }

        internal void ResetExpeditionFailedText()
        {
            if (_gameExpeditionFailedText == null)
            {
                return;
            }

            ExpeditionFailedText = _gameExpeditionFailedText;
            _gameExpeditionFailedText = null;
        }

        internal bool IsCheckEnabled() => _checkEnabled && _groups.Exists(group => group.Enabled && group.Count > 0);

        internal bool CheckLevelForceFailed() => _groups.Exists(group => group.Enabled && group.Count > 0 && !group.AnyMemberAlive());

        private void ResetUnsynced()
        {
            _checkEnabled = false;
            ResetExpeditionFailedText();
            foreach (var group in _groups)
            {
                group.ResetUnsynced();
            }
        }

        private void EnsureGroups()
        {
            // Groups are only appended in order, so indexes stay stable; a failure retries on the
            // next lookup.
            while (_groups.Count < MaxGroups)
            {
                MELDARIAForceFailGroup? group = MELDARIAForceFailGroup.Instantiate();
                if (group == null)
                {
                    return;
                }
                _groups.Add(group);
            }
        }

        private bool TryGetGroup(int groupIndex, [NotNullWhen(true)] out MELDARIAForceFailGroup? group)
        {
            EnsureGroups();
            group = groupIndex >= 0 && groupIndex < _groups.Count ? _groups[groupIndex] : null;
            if (group == null)
            {
                MELDARIARuntime.Log?.LogError($"MELDARIA FF group {groupIndex} is not available; groups are 0 to {MaxGroups - 1} and ready {_groups.Count}/{MaxGroups}.");
            }
            return group != null;
        }
    }
}
