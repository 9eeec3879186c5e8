// STAND-IN for the H.Pipes package (not served here): the event arguments LordaNia reads.
namespace H.Pipes.Args;

public class ConnectionEventArgs<T> : EventArgs
{
    public ConnectionEventArgs(PipeConnection<T> connection)
    {
        Connection = connection;
    }

    public PipeConnection<T> Connection { get; }
}

public sealed class ConnectionMessageEventArgs<T> : ConnectionEventArgs<T>
{
    public ConnectionMessageEventArgs(PipeConnection<T> connection, T message) : base(connection)
    {
        Message = message;
    }

    public T Message { get; }
}

public sealed class ExceptionEventArgs : EventArgs
{
    public ExceptionEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
