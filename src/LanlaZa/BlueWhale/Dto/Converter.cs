namespace LanlaZa.BlueWhale.Dto
{
    /// <summary>
    /// Wraps one value as a metadata object whose only property is Value.
    /// </summary>
    public class Converter<T>
    {
        public Converter(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
