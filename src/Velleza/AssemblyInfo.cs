// Tests reach internal engine classes such as AdAPI.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Game.Tests")]
