/*
 * Holds one process-wide MachineOptions instance.
 */
namespace Galroza.Config
{
    public static class GloballyAvailableMachineOptions
    {
        /// <summary>
        /// Stays null until something assigns it.
        /// </summary>
        public static MachineOptions MachineOptions { get; set; }
    }
}
