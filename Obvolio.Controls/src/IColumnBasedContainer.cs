namespace Obvolio
{
    /// <summary>
    /// Containers that contain other controls, organized into columns by a set of 
    /// column headers, should implement IColumnBasedContainer so that child controls can
    /// map themselves to columns.
    /// </summary>
    public interface IColumnBasedContainer
    {
        /// <summary>
        /// Children call this to find the column headers that define their layout; the column ID is
        /// what maps a child to a column.
        /// </summary>
        IColumnHeaders GetColumnHeaders();
        int GetCurrentColumnID();
        void SetCurrentColumnID(int columnID);
    }
}
