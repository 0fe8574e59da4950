/*
 * Describes audio input and output ports, their channels, and how each channel is assigned with a
 * mix level, pan and fade placement. The Supports flags tell which settable port properties apply.
 * Assignments are read and written against a configuration object passed in, so one channel can
 * hold different assignments per configuration.
 */
using Obvolio.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obvolio.Ports
{
    public interface IAudioPort
    {
        bool IsInput { get; }

        bool Enabled { get; set; }

        bool Default { get; set; }

        string Name { get; set; }

        string Aliases { get; set; }

        bool SupportsPanAndFade { get; }

        bool SupportsDefault { get; }

        bool SupportsAliases { get; }

        bool SupportsEnabled { get; }

        /// <summary>
        /// New channels come from CreateChannel, and the full set is replaced through this setter.
        /// </summary>
        IEnumerable<IAudioPortChannel> AllChannels { get; set; }

        IAudioPortChannel CreateChannel();
    }

    public interface IAudioPortChannel
    {
        string Name { get; set; }

        IAudioPortChannelAssignment CreateAssignment();

        IEnumerable<IAudioPortChannelAssignment> GetAssignments(object config);

        void SetAssignments(object config, IEnumerable<IAudioPortChannelAssignment> assignments);
    }

    public interface IAudioPortChannelAssignment
    {
        string AssignedChannel { get; set; }

        float MixLevel { get; set; }

        PanPlacement PanPlacement { get; set; }

        FadePlacement FadePlacement { get; set; }
    }
}
