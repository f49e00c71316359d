/*
 * Abstract base for a logic unit that exchanges Message items through queues and is run by start
 * and stop tasks that subclasses supply. Construction reads the unit's metadata attribute and
 * builds its UnitID from the attribute's Class and Type. The same attribute later names the lazily
 * created logger, which both log methods forward to.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;

using System.Threading.Tasks;

using rallavio.utils;
using rallavio.aip;

namespace rallavio.alu
{
  public abstract class LogicUnit : ILogicUnit, ILogger
  {
    #region private members
    private UnitID _id;
    private ILogger _log;
    /// <summary>
    /// Metadata the unit was constructed from; its Name feeds the default logger name.
    /// </summary>
    private LogicUnitInformationAttribute _attr;
    #endregion
    
    #region public members
    abstract public XElement Config { get; set; }
    abstract public IDictionary<string, object> Resources { get; set; }
    
    abstract public IReadOnlyQueue<Message> Incoming { get; set; }
    abstract public IWriteOnlyQueue<Message> Outgoing { get; set; }    
    
    abstract public IReadOnlyQueue<Failure> NotDelivered { get; set; }
        
    abstract public Task start();
    abstract public Task stop();
    
    
    public UnitID ID { get { return _id; } }
    
    //  instance ID, top 4 bytes cleared, byte 5 .. byte 16 contain instance ID
    public Guid InstanceID
      { 
        get 
          { 
            // Zeroes bytes 0–3, which Guid maps to its first 32-bit field, so IDs differing only
            // there give the same instance ID.
            var arbtID = ID.GUID.ToByteArray();
            for ( int i = 0; i < 4; i++ )
              arbtID[i] = 0;              
            
            return new Guid( arbtID );
          }
        set
          {            
            // Keeps bytes 0–3 of the current ID, takes bytes 4–15 from value, and stores the
            // merged GUID through ID.GUID; value's first four bytes are ignored.
            var arbtID = ID.GUID.ToByteArray();
            var arbtInstanceID = value.ToByteArray();
            for ( int i = 4; i < 16; i++ )
              arbtID[i] = arbtInstanceID[i];
              
            ID.GUID = new Guid( arbtID );
          }        
      }
          
    public ILogger Log 
      { 
        get 
          {  
            // Created on first read, and again after Log is set to null; a null Name gives
            // "unknown.Unit_" followed by ID's string form.
            if ( _log == null )
              _log = new cDFLog( string.Format( "{0}.Unit_{1}", _attr.Name ?? "unknown",  ID ) );
                 
            return _log;  
          }
        
        set { _log = value; }
      }
    
    public Task log( string sFormat_, params object[] arParams_ )
      {
        var logger = Log;
        return ( logger == null ) ? Task.FromResult( 0 ) : logger.log( sFormat_, arParams_ );
      }
    
    public Task log( Exception exc_, string sPrefix_ = null )
      {
        var logger = Log;
        return ( logger == null ) ? Task.FromResult( 0 ) : logger.log( exc_, sPrefix_ );
      }      
    
    #endregion
    
    public LogicUnit()
      {
        // Passing false for inherit means only attributes on the concrete type are read, so each
        // subclass needs its own attribute or this throws.
        _attr = GetType().GetCustomAttributes( typeof( LogicUnitInformationAttribute ), false ).OfType<LogicUnitInformationAttribute>().FirstOrDefault();
        
        if ( _attr == null )
          throw new InvalidOperationException( string.Format( "LogicUnitInformation attribute missing at {0} class", GetType().FullName ) );

        _id = new UnitID { Class = _attr.Class, Type = _attr.Type };
      }
    
    /// <summary>
    /// Takes the metadata from the caller instead of from the type; null throws the same error as a
    /// missing attribute.
    /// </summary>
    public LogicUnit( LogicUnitInformationAttribute attr_ )
      {
        if ( attr_ == null )
          throw new InvalidOperationException( string.Format( "LogicUnitInformation attribute missing at {0} class", GetType().FullName ) );
        
        _attr = attr_;

        _id = new UnitID { Class = attr_.Class, Type = attr_.Type };
      }
  }
}
