// Stand-in for Unity's Unity.Services.Multiplayer.FilterOption, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public class FilterOption
    {
        public FilterOption(FilterField field, string value, FilterOperation operation)
        {
            Field = field; Value = value; Operation = operation;
        }

        public FilterField Field { get; }
        public string Value { get; }
        public FilterOperation Operation { get; }
    }
}
