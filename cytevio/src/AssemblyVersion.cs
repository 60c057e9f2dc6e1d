[assembly: System.Reflection.AssemblyVersion("1.0.212.0")]
