using Grpc.Core;

namespace RMS.Utility.CustomExceptions;

// Answers the call with NotFound and the message.
public class NotFoundException(string message) : RpcException(new Status(StatusCode.NotFound, message));
