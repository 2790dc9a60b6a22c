// Plays the game's part: loads a base folder of records, layers a delta folder over it as a
// service host would, and prints the records with their linked references and the load failures.
// Usage: dotnet run --project example -- [baseFolder] [deltaFolder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Carbon.Attributes;
using Carbon.Core.Services;

var sampleData = Path.Combine(AppContext.BaseDirectory, "SampleData");
var baseFolder = args.Length > 0 ? args[0] : Path.Combine(sampleData, "Base");
var deltaFolder = args.Length > 1 ? args[1] : Path.Combine(sampleData, "Delta");

var baseLoader = new SourceAttributeObjectLoader(baseFolder);
var deltaLoader = new SourceAttributeObjectLoader(deltaFolder);
var failures = baseLoader.AddTypesFromAllLoadedAssemblies().Concat(deltaLoader.AddTypesFromAllLoadedAssemblies()).Select(e => e.Message).ToList();

var baseDatabase = new BaseAttributeDatabase(baseLoader);
failures.AddRange(baseDatabase.Load(doOnLoad: true).Select(f => $"{f.GetType().Name} {f.Path} ({f.ID}): {f.Message}"));

// The host binds the services the database uses, then sets it up; set-up loads the deltas and
// logs their failures to standard error.
var database = new DeltaAttributeDatabase();
database.SetupAutoLoad(baseDatabase, new[] { deltaLoader }, doOnLoad: true);
((IUse<IDatabasePostProcessorProvider>)database).Bind(new NoPostProcessors());
((ISetUp)database).SetUp();

foreach (var record in database.GetAllStableOrder())
{
    Console.WriteLine($"{record.ID} {record.GetType().Name} {record.Path}{LinkedNames(record)}");
    if (record is CompositePoolAttributes composite)
        Console.WriteLine($"    pool configurations: {composite.GetPoolConfigurations().Count()}");
    if (record is GameMiscellaneousLocalizationAttributes strings)
        Console.WriteLine($"    difficulties: {strings.EasyDifficultyString}, {strings.NormalDifficultyString}, {strings.HardDifficultyString}");
}

foreach (var removed in baseDatabase.GetAllStableOrder().Where(o => database.GetObject(o.ID) == null))
    Console.WriteLine($"{removed.ID} {removed.GetType().Name} {removed.Path} disabled by the delta");

Console.WriteLine(failures.Count == 0 ? "No base load failures" : $"Base load failures:\n    {string.Join("\n    ", failures)}");
return failures.Count == 0 ? 0 : 1;

// The names of the records a record's references are linked to.
static string LinkedNames(ObjectBase record)
{
    var names = new List<string>();
    var traversal = new EditableObjectDepthFirstTraversal();
    traversal.ExcludeDefaultLiterals();
    traversal.Traverse(new EditableRootValue(record), node =>
    {
        if (node.ContainedValue is Reference reference)
        {
            names.Add(reference.IsEmpty() ? $"{reference.ReferenceID} (not linked)" : reference.ReferenceObject.Name);
            node.ExcludeChildren();
        }
    });
    return names.Count == 0 ? "" : " -> " + string.Join(", ", names);
}

sealed class NoPostProcessors : IDatabasePostProcessorProvider
{
    public IEnumerable<IDatabasePostProcessor> PostProcessors => Array.Empty<IDatabasePostProcessor>();
}
