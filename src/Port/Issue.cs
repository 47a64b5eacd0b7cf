/*
 * Issue content ("i"): a painted content with no fields of its own. IssueUpdate only adds the
 * constructors, the clone methods and the AsContent conversion to an Issue.
 */
namespace Port
{
  public class Issue : ContentPainted
  {
    private readonly IssueUpdate _issue;

    public IssueUpdate issue { get { return _issue; } }

    internal Issue(IssueUpdate update) : base(update) { _issue = update; }
    internal Issue(Issue that, IssueUpdate update) : base(that, update) { _issue = update; }

    public override Content Clone() { return new Issue(this, _issue.Clone() as IssueUpdate); }
    /// <summary>
    /// Content type id "i".
    /// </summary>
    public override string IdType() { return "i"; }
  }

  public class IssueUpdate : ContentPaintedUpdate
  {
    public IssueUpdate() : base() { }
    public IssueUpdate(string id) : base(id) { }
    /// <summary>
    /// Only the base-class fields are copied.
    /// </summary>
    public IssueUpdate(IssueUpdate that) : base(that) { }

    internal override Content AsContent(Api api)
    {
      return new Issue(this);
    }

    public override ContentUpdate Clone() { return new IssueUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new IssueUpdate(); }
  }
}
