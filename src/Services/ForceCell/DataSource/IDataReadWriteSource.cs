/*
 * Joins the read and write data-source contracts into one interface.
 */
namespace Galroza.Services.ForceCell.DataSource
{
    public interface IDataReadWriteSource : IDataReadSource, IDataWriteSource
    {
    }
}
