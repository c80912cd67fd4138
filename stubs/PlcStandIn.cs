// Stand-in for a station's PLC: a small Modbus TCP server holding registers 0..38 in memory.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ObtaRel.StationManager.Stubs;

public sealed class PlcStandIn : IAsyncDisposable
{
    private const int RegisterCount = 39;
    private const byte IllegalFunction = 0x01;
    private const byte IllegalDataAddress = 0x02;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _tasks = new();
    private Task? _acceptTask;

    public PlcStandIn(IPAddress address, int port = 502)
    {
        _listener = new TcpListener(address, port);
    }

    // Holding registers 0..38. Lock on this array when touching it from outside.
    public ushort[] Registers { get; } = new ushort[RegisterCount];

    // The bound endpoint (useful when started on port 0).
    public IPEndPoint LocalEndpoint => (IPEndPoint)_listener.LocalEndpoint;

    public void Start()
    {
        _listener.Start();
        _acceptTask = AcceptLoopAsync(_stop.Token);
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        _listener.Stop();
        Task[] pending;
        lock (_tasks)
        {
            pending = _tasks.ToArray();
        }

        try
        {
            if (_acceptTask is not null)
            {
                await _acceptTask.ConfigureAwait(false);
            }

            await Task.WhenAll(pending).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Shutting down; errors from closed sockets do not matter.
        }

        _stop.Dispose();
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            lock (_tasks)
            {
                _tasks.RemoveAll(t => t.IsCompleted);
                _tasks.Add(ServeClientAsync(client, token));
            }
        }
    }

    private async Task ServeClientAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[7];
                while (!token.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
                    var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4, 2));
                    if (length < 2)
                    {
                        return; // No room for unit id and function code: not Modbus.
                    }

                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu, token).ConfigureAwait(false);

                    var reply = Handle(pdu);
                    var frame = new byte[7 + reply.Length];
                    header.AsSpan(0, 2).CopyTo(frame); // transaction id
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2, 2), 0);
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), (ushort)(reply.Length + 1));
                    frame[6] = header[6]; // unit id
                    reply.CopyTo(frame, 7);
                    await stream.WriteAsync(frame, token).ConfigureAwait(false);
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
        }
    }

    private byte[] Handle(byte[] pdu)
    {
        var function = pdu[0];
        switch (function)
        {
            case 0x03:
            {
                if (pdu.Length < 5)
                {
                    return Exception(function, IllegalDataAddress);
                }

                int start = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1, 2));
                int quantity = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3, 2));
                if (quantity == 0 || quantity > 125 || start + quantity > RegisterCount)
                {
                    return Exception(function, IllegalDataAddress);
                }

                var reply = new byte[2 + quantity * 2];
                reply[0] = function;
                reply[1] = (byte)(quantity * 2);
                lock (Registers)
                {
                    for (var i = 0; i < quantity; i++)
                    {
                        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2, 2), Registers[start + i]);
                    }
                }

                return reply;
            }

            case 0x06:
            {
                if (pdu.Length < 5)
                {
                    return Exception(function, IllegalDataAddress);
                }

                int address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1, 2));
                var value = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3, 2));
                if (address >= RegisterCount)
                {
                    return Exception(function, IllegalDataAddress);
                }

                lock (Registers)
                {
                    Registers[address] = value;
                }

                return pdu[..5];
            }

            default:
                return Exception(function, IllegalFunction);
        }
    }

    private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];
}
