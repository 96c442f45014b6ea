using System.Runtime.CompilerServices;

// tests/ load the built program and use its internal classes (the web-service workers, Settings, Resources).
[assembly: InternalsVisibleTo("Tests")]
