/// <summary>
/// Keeps a name fixed at construction and a marked flag that starts false and changes only through
/// SetMarked.
/// </summary>
internal class NamedResource {
    private string _name;
    private bool _marked;

    public NamedResource(string name) {
        _name = name;
        _marked = false;
    }

    ~NamedResource() {
        Release();
    }

    private void Release() {
    }

    public string Name {
        get {
            return _name;
        }
    }

    public bool IsMarked {
        get {
            return _marked;
        }
    }

    public void SetMarked(bool marked) {
        _marked = marked;
    }
}
