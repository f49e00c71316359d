/*
 * Describes a directed connection from one unit to another, with a priority and a health flag
 * stamped with the UTC time of its last change. Its comparer identifies and orders links by their
 * two endpoints alone.
 */
using System;
using System.Collections.Generic;

namespace rallavio.aip
{
  [Serializable]
  public class Link
  {
    #region Public properties

    public UnitID Source { get; private set; }
    public UnitID Target { get; private set; }
    public int Priority { get; set; }
    public DateTime LastUpdate { get; private set; }

    /// <summary>
    /// Every assignment, even of an unchanged value, moves LastUpdate to the current UTC time; the
    /// constructor's assignment stamps the creation time this way.
    /// </summary>
    public bool IsOK { get { return _bIsOK; } set { _bIsOK = value; LastUpdate = DateTime.UtcNow; } }

    #endregion


    public Link(UnitID idSrc_, UnitID idTgt_)
    {
      if (idSrc_ == null) throw new ArgumentNullException("idSrc_");
      if (idTgt_ == null) throw new ArgumentNullException("idTgt_");

      Source = idSrc_;
      Target = idTgt_;

      // By default, create link in a failed state
      IsOK = false;
    }

    #region IComparer,IEqualityComparer

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public static IEqualityComparer<Link> ComparerInstance { get { return _comparer ?? (_comparer = new Comparer()); } }


    class Comparer : IEqualityComparer<Link>, IComparer<Link>
    {
      /// <summary>
      /// Orders by Source, then by Target when the sources are equal; Priority and IsOK play no
      /// part, which matches Equals.
      /// </summary>
      public int Compare(Link x, Link y)
      {
        int iRes = x.Source.CompareTo(y.Source);
        return iRes != 0 ? iRes : x.Target.CompareTo(y.Target);
      }

      public bool Equals(Link x, Link y)
      {
        return x.Source.Equals(y.Source) && x.Target.Equals(y.Target);
      }

      public int GetHashCode(Link obj)
      {
        // Folds Source and then Target into a seed of 17, so links that Equals treats as equal
        // hash alike.
        return 17.addHash(obj.Source).addHash(obj.Target);
      }
    }

    #endregion

    private bool _bIsOK;
    private static Comparer _comparer;
  }
}
