/*
 * Holds the edits for one named profile: whether it is selected, and which positions and channels
 * it uses or whether it takes all of each. The editable selections are plain lists that the view
 * replaces on every click, while PositionList and ChannelList are observable copies of what can be
 * chosen. UpdatePositionsAndChannels changes those choices in place. Validation asks for at least
 * one position and one channel, but only when the profile is selected and the matching select-all
 * flag is off.
 */
using SoftwareCommon.UI.Core;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;

namespace ProcessingController.UI.InputStepSettings
{
    public class InputStepSettingsProfileViewModel : BaseEditionViewModel
    {
        private bool _isSelectedEdit;
        private IList _positionsEdit;
        private bool _selectAllPositionsEdit;
        private IList _channelsEdit;
        private bool _selectAllChannelsEdit;

        /// <summary>
        /// The edit lists start empty and read-only, and the available names are copied into
        /// observable collections that the view binds.
        /// </summary>
        public InputStepSettingsProfileViewModel(string name, IImmutableList<string> positionList, IImmutableList<string> channelList) : base(null)
        {
            _positionsEdit = new List<string>().AsReadOnly();
            _channelsEdit = new List<string>().AsReadOnly();

            Name = name;
            PositionList = new ObservableCollection<string>(positionList);
            ChannelList = new ObservableCollection<string>(channelList);

            // The two edit lists are named as affected because both of their validators read
            // IsSelectedEdit.
            RegisterProperty(
                nameof(IsSelectedEdit),
                affectedProperties: [nameof(PositionsEdit), nameof(ChannelsEdit)]
            );
            RegisterProperty(
                nameof(PositionsEdit),
                ValidatePositionsEdit
            );
            // PositionsEdit is affected here because ValidatePositionsEdit passes whenever
            // select-all is on.
            RegisterProperty(
                nameof(SelectAllPositionsEdit),
                affectedProperties: [nameof(PositionsEdit)]
            );
            RegisterProperty(
                nameof(ChannelsEdit),
                ValidateChannelsEdit
            );
            RegisterProperty(
                nameof(SelectAllChannelsEdit),
                affectedProperties: [nameof(ChannelsEdit)]
            );
        }

        public string Name { get; }

        public bool IsSelectedEdit
        {
            get => _isSelectedEdit;
            set
            {
                if (_isSelectedEdit == value)
                    return;
                SetEditionProperty(nameof(IsSelectedEdit), ref _isSelectedEdit, value);
            }
        }

        public ObservableCollection<string> PositionList { get; }
        public IList PositionsEdit
        {
            get => _positionsEdit;
            set
            {
                // The check compares items in order, so [A, B] replacing [B, A] counts as a
                // change, while an equal list built anew is dropped.
                if (value == _positionsEdit || value.Cast<string>().SequenceEqual(_positionsEdit.Cast<string>()))
                    return;
                SetEditionProperty(nameof(PositionsEdit), ref _positionsEdit, value);
            }
        }
        public bool SelectAllPositionsEdit
        {
            get => _selectAllPositionsEdit;
            set
            {
                if (_selectAllPositionsEdit == value)
                    return;
                SetEditionProperty(nameof(SelectAllPositionsEdit), ref _selectAllPositionsEdit, value);
            }
        }

        public ObservableCollection<string> ChannelList { get; }
        public IList ChannelsEdit
        {
            get => _channelsEdit;
            set
            {
                if (value == _channelsEdit || value.Cast<string>().SequenceEqual(_channelsEdit.Cast<string>()))
                    return;
                SetEditionProperty(nameof(ChannelsEdit), ref _channelsEdit, value);
            }
        }
        public bool SelectAllChannelsEdit
        {
            get => _selectAllChannelsEdit;
            set
            {
                if (_selectAllChannelsEdit == value)
                    return;
                SetEditionProperty(nameof(SelectAllChannelsEdit), ref _selectAllChannelsEdit, value);
            }
        }

        /// <summary>
        /// Changes the observable lists in place with Remove, Move and Insert instead of replacing
        /// them, so the view sees small changes. PositionsEdit and ChannelsEdit are left as they
        /// are.
        /// </summary>
        internal void UpdatePositionsAndChannels(IImmutableList<string> positions, IImmutableList<string> channels)
        {
            // Update positions
            var toRemove = PositionList.Where(p => !positions.Contains(p)).ToList();
            foreach (var r in toRemove)
            {
                PositionList.Remove(r);
            }
            // After the removals, every remaining item is also in the target, so walking the
            // target by index and moving or inserting makes the list equal to it. For example, [A,
            // B, C] updated to [C, A, D] becomes [A, C] after removing B, [C, A] after moving C to
            // 0, and [C, A, D] after inserting D at 2.
            for (int i = 0; i < positions.Count; i++)
            {
                var position = positions[i];
                var index = PositionList.IndexOf(position);
                if (index != -1)
                {
                    if (index != i)
                        PositionList.Move(index, i);
                }
                else
                {
                    PositionList.Insert(i, position);
                }
            }
            
            // Update channels
            toRemove = ChannelList.Where(c => !channels.Contains(c)).ToList();
            foreach (var r in toRemove)
            {
                ChannelList.Remove(r);
            }
            // Same steps as for positions, applied to the channel list.
            for (int i = 0; i < channels.Count; i++)
            {
                var channel = channels[i];
                var index = ChannelList.IndexOf(channel);
                if (index != -1)
                {
                    if (index != i)
                        ChannelList.Move(index, i);
                }
                else
                {
                    ChannelList.Insert(i, channel);
                }
            }
        }

        /// <summary>
        /// An unselected profile, or one taking all positions, needs no list; otherwise a null or
        /// empty list fails.
        /// </summary>
        private string ValidatePositionsEdit()
        {
            if (!IsSelectedEdit)
                return null;
            if (SelectAllPositionsEdit)
                return null;
            if (PositionsEdit == null || PositionsEdit.Count == 0)
                return "Positions must be defined";
            return null;
        }

        /// <summary>
        /// Follows the same rules as ValidatePositionsEdit, applied to channels and
        /// SelectAllChannelsEdit.
        /// </summary>
        private string ValidateChannelsEdit()
        {
            if (!IsSelectedEdit)
                return null;
            if (SelectAllChannelsEdit)
                return null;
            if (ChannelsEdit == null || ChannelsEdit.Count == 0)
                return "Channels must be defined";
            return null;
        }
    }
}
