/*
 * Callbacks that a timeline makes to its host when the selection, view range, play range or play
 * position changes, or when a drag of the play position starts or ends.
 */
namespace Obvolio
{
    public interface ITimelineSite
    {
        void OnSelectedValueChanged();
        void OnViewRangeChanged();
        void OnPlayRangeChanged();

        void OnPlayPositionChanged(long position);

        void OnStartedDraggingPlayPosition();
        void OnFinishedDraggingPlayPosition();
    }
}
