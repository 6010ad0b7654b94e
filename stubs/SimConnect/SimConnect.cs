// Stand-in for the simulator's managed SimConnect library (the simulator itself is a host program
// that is not rebuilt). It holds only the members the feeder calls. Its "simulator" is a JSON file
// named by the SIMCONNECT_STANDIN environment variable: an object of simulator variable -> number,
// bool or string, read anew for each delivery. No such file means no simulator.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64, STRING256 }

public enum SIMCONNECT_PERIOD { SECOND }

public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }

public class SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public uint dwDefineID;
    public object[] dwData = Array.Empty<object>();
}

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

    private sealed class Request(Enum id, Enum definition)
    {
        public Enum Id { get; } = id;
        public Enum Definition { get; } = definition;
        public DateTime Due { get; set; } = DateTime.MinValue;
    }

    private readonly string file;
    private readonly Dictionary<Enum, List<string>> variables = new();
    private readonly Dictionary<Enum, Type> structs = new();
    private readonly List<Request> requests = new();
    private bool opened, quit;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        file = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN") ?? "";
        // E_FAIL, as the real library reports when no simulator is running.
        if (!File.Exists(file)) throw new COMException("No simulator is running.", unchecked((int)0x80004005));
    }

    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        if (!variables.TryGetValue(DefineID, out var list)) variables[DefineID] = list = new();
        list.Add(DatumName);
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => structs[dwID] = typeof(T);

    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) => requests.Add(new Request(RequestID, DefineID));

    /// <summary>
    /// The first call opens the link; later calls deliver each request that is due, once a second.
    /// </summary>
    public void ReceiveMessage()
    {
        if (quit) return;
        if (!opened) { opened = true; OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()); return; }
        if (!File.Exists(file)) { quit = true; OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()); return; }
        foreach (var request in requests.Where(r => r.Due <= DateTime.UtcNow).ToList())
        {
            Dictionary<string, JsonElement> values;
            // A file caught half-written is read again on the next call.
            try { values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) ?? new(); }
            catch (Exception error) when (error is JsonException or IOException) { return; }
            request.Due = DateTime.UtcNow.AddSeconds(1);
            var type = structs[request.Definition];
            object data = Activator.CreateInstance(type)!;
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            var names = variables[request.Definition];
            // Fields are filled in definition order, so field n takes the n-th variable added.
            for (int index = 0; index < fields.Length && index < names.Count; index++)
            {
                bool found = values.TryGetValue(names[index], out var value);
                fields[index].SetValue(data, fields[index].FieldType == typeof(string)
                    ? found && value.ValueKind == JsonValueKind.String ? value.GetString() : ""
                    : !found ? 0d : value.ValueKind switch { JsonValueKind.True => 1d, JsonValueKind.Number => value.GetDouble(), _ => 0d });
            }
            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
            {
                dwRequestID = Convert.ToUInt32(request.Id),
                dwDefineID = Convert.ToUInt32(request.Definition),
                dwData = new[] { data }
            });
        }
    }

    public void Dispose() => requests.Clear();
}
