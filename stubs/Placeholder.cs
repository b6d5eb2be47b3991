namespace Prism.Events { }
