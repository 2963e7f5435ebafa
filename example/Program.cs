// The host's part: seeds the in-memory Data Manager, loads and starts the Analysis Manager plug-in and passes it the
// requests read from stdin, one a line. Results go to stdout, the plug-in's log to stderr.
using Torritix.TechHub.Analytics.AnalysisManager;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Platform.Common;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;

// The analyzer computes this analysis datatype from this collection datatype.
var analysisDatatype = new DatatypeId("activity-time");
// Describe makes this the only dependency in the analysis datatype's metadata. A sample command
// must name this same datatype for its samples to count as that dependency's.
var collectionDatatype = new DatatypeId("activity");
// Every analysis request in this host is made on behalf of this one client app.
var app = new ClientAppId("example");
var dataManager = new InMemoryDataManager();
// Stays null until a start command, so Started throws for every other manager command before that.
AnalysisManager? manager = null;

string? line;
// ReadLine returns null at the end of input, which ends the host.
while ((line = Console.ReadLine()) is not null)
{
    // Words are positional arguments. RemoveEmptyEntries keeps repeated spaces from shifting them,
    // but tabs are not separators.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines whose first word starts with '#' are skipped without being echoed.
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }
    // Echoing the command first lets each line of output be matched to its request.
    Console.WriteLine($"> {line}");
    try
    {
        await RunAsync(words);
    }
    catch (Exception x)
    {
        // A missing word (IndexOutOfRangeException), an unparsable value (FormatException or
        // ArgumentException) or a failure inside the manager is printed here, and the loop goes on
        // with the next line.
        Console.WriteLine($"{x.GetType().Name}: {x.Message}");
    }
}

async Task RunAsync(string[] words)
{
    // The host never cancels a request.
    var ct = CancellationToken.None;
    switch (words[0])
    {
        case "sample":
            // Takes four words: datatype, item, timestamp and interval. The in-memory manager
            // gives each sample the next row id.
            dataManager.AddSample(new DatatypeId(words[1]), new CollectedSample
            {
                ItemId = new ItemId(words[2]),
                Timestamp = DateTimeOffset.Parse(words[3]),
                Interval = TimeSpan.Parse(words[4]),
            });
            break;
        case "profile":
            // Takes a name, Added or Removed, then any number of datatypes; with none, words[3..]
            // is empty and the profile lists no datatypes. Enum.Parse is case-sensitive here.
            dataManager.AddProfile(new ConfigurationProfile(words[1], Enum.Parse<ProfileState>(words[2]), words[3..].Select(w => new DatatypeId(w)).ToList()));
            break;
        case "start":
            // Each start builds a fresh manager. The handlers are attached before OnStartPlugin so
            // that no notification raised during start is missed.
            manager = new AnalysisManager();
            manager.DatatypeStateChanged += (_, e) => Console.WriteLine($"state of {e.DatatypeId}: {e.PreviousState} -> {e.NewState}");
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside whatever raises the notification.
            var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            manager.InitializationStateNotification += (_, e) =>
            {
                // A PluginsInitialized notification does not end the wait; only Initialized does.
                // TrySetResult also tolerates the same state being reported more than once.
                if (e.CurrentState == InitializationState.Initialized)
                {
                    initialized.TrySetResult();
                }
            };
            // Must precede OnStartPlugin. Hands in one analyzer and one metadata entry whose
            // default state is Enabled.
            manager.SetDependencies(dataManager, [new IntervalAnalyzer()], [IntervalAnalyzer.Describe(analysisDatatype, collectionDatatype, DatatypeState.Enabled)]);
            manager.OnStartPlugin();
            // If Initialized never arrives, WaitAsync throws TimeoutException after 30 seconds,
            // and the loop prints it.
            await initialized.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var info = manager.GetAgentPluginInfo();
            Console.WriteLine($"{info.PluginName} {info.PluginVersion}: {await manager.GetCurrentInitializationStateAsync()}");
            break;
        case "custom":
            // Takes datatype, item or all, from and to.
            Print(await Started().RunCustomAnalysisAsync(app, new DatatypeId(words[1]), Item(words[2]), DateTimeOffset.Parse(words[3]), DateTimeOffset.Parse(words[4]), ct));
            break;
        case "daily":
            // Takes datatype, item or all, and one date; the weekly and monthly commands below
            // take the same words.
            Print(await Started().RunDailyAnalysisAsync(app, new DatatypeId(words[1]), Item(words[2]), DateOnly.Parse(words[3]), ct));
            break;
        case "weekly":
            Print(await Started().RunWeeklyAnalysisAsync(app, new DatatypeId(words[1]), Item(words[2]), DateOnly.Parse(words[3]), ct));
            break;
        case "monthly":
            Print(await Started().RunMonthlyAnalysisAsync(app, new DatatypeId(words[1]), Item(words[2]), DateOnly.Parse(words[3]), ct));
            break;
        case "state":
            Console.WriteLine(await Started().GetDatatypeStateAsync(new DatatypeId(words[1]), ct));
            break;
        case "set-state":
            await Started().SetDatatypeStateAsync(new DatatypeId(words[1]), Enum.Parse<DatatypeState>(words[2]), Enum.Parse<UserRole>(words[3]), ct);
            break;
        case "stop":
            // manager is left set, so later commands still reach the stopped instance until
            // another start.
            Started().OnStopPlugin();
            break;
        default:
            throw new ArgumentException($"Unknown command {words[0]}");
    }
}

AnalysisManager Started() => manager ?? throw new InvalidOperationException("Not started: use start first");

// The word all always means every item, so an item literally named all cannot be asked for.
static ItemId Item(string word) => word == "all" ? ItemId.All : new ItemId(word);

static void Print(IEnumerable<IAnalysisDatatypeItem> items)
{
    var count = 0;
    foreach (var item in items)
    {
        // Only IntervalTotalItem carries a total; any other item type prints "-".
        var value = item is IntervalTotalItem total ? total.Total.ToString() : "-";
        Console.WriteLine($"  {item.ItemId}  {item.FromTime:yyyy-MM-dd HH:mm zzz} ~ {item.ToTime:yyyy-MM-dd HH:mm zzz}  {item.AnalysisType}  quality {item.InputQuality:0.###}  total {value}");
        count++;
    }
    // Printed even when nothing came back, so an empty result shows as 0 item(s).
    Console.WriteLine($"  {count} item(s)");
}
