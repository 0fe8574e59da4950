/*
 * Receives ObjectOpening and ObjectOpened notifications for each RoutableObject.
 */
namespace Obvolio.Racks
{
    public interface IRackLoadProgress
    {
        void ObjectOpening(RoutableObject obj);

        void ObjectOpened(RoutableObject obj);
    }
}
