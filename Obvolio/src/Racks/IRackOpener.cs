/*
 * Contract for opening and closing a given RackBase.
 */
namespace Obvolio.Racks
{
    public interface IRackOpener
    {
        void OpenRack(RackBase rack);

        void CloseRack(RackBase rack);
    }
}
