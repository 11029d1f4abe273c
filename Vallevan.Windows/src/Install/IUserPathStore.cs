namespace Vallevan.Windows.Install;

// Reading and writing the per-user part of the search path.
//
// Note: The user part is a raw string rather than Windows' decomposed view.
// That is on purpose. Writing back the string we read changes nothing except
// what we intend.
public interface IUserPathStore
{
    // Returns the raw value and whether it needs expanding.
    public (string Value, bool Expandable) Read();

    // Writes the raw value back, as the same kind it was read as.
    public void Write(string value, bool expandable);

    // Expands environment variables the way the shell does, so the containment
    // check compares like with like.
    public string Expand(string value);
}
