using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Galroza.Tests")]
