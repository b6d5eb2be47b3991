/*
 * Common contract for a hardware link: type, description, identifier and last error text, with
 * Open returning a success flag paired with an exception.
 */
using System;

namespace Galroza.Services.ForceCell.DataSource
{
    public interface IDataSource : IDisposable
    {
        DeviceType DeviceType { get; }

        string SourceDescription { get; }

        string SourceIdentifier { get; }

        string LastError { get; }

        (bool, Exception) Open();

        void Close();
    }
}
