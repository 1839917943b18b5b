/*
 * Checks the results from the OperationResult factory methods. A success carries its value, a
 * failure carries its status and message with a null result, and an error keeps its exception
 * under the Exception status.
 */
using Xunit;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Tests.Core;

public class OperationResultTests
{
    [Fact]
    public void A_value_result_is_a_success_carrying_the_value()
    {
        // The success is read through the IOperationResult<int> interface, where Value exposes the
        // carried value.
        IOperationResult<int> result = OperationResult.Success(42);

        Assert.True(result.IsSuccess);
        Assert.Equal(42, result.Value);
    }

    [Fact]
    public void A_failure_carries_its_status_and_message_but_no_value()
    {
        var result = OperationResult.NotFound<string>("no dashboard 7");

        Assert.False(result.IsSuccess);
        Assert.Equal(StatusOperation.NotFound, result.Status);
        Assert.Equal("no dashboard 7", result.Message);
        Assert.Null(result.Result);
    }

    [Fact]
    public void An_exception_makes_the_status_exception()
    {
        var error = new InvalidOperationException("broken");

        // The text goes to ResultMessage, and the exception is kept as the very same instance.
        var result = OperationResult.Error<int>("saving failed", error);

        Assert.Equal(StatusOperation.Exception, result.Status);
        Assert.Same(error, result.Exception);
        Assert.Equal("saving failed", result.ResultMessage);
    }
}
