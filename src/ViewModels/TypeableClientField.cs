namespace Galroza.ViewModels
{
    /// <summary>
    ///     The fields of the client details screen that take typing.
    /// </summary>
    public enum TypeableClientField
    {
        /// <summary>
        /// NewClientScreenViewModel.FieldSelected passes one of these to OnFieldSelected handlers.
        /// </summary>
        FirstName,
        LastName,
        Gender,
        HeightFeet,
        HeightInches,
        DobMonth,
        DobDay,
        DobYear
    }
}
