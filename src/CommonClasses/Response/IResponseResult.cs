namespace CommonClasses.Response
{
    /// <summary>
    /// Marks the data types a ResponseBase carries as its result.
    /// </summary>
    public interface IResponseResult
    {
    }
}
