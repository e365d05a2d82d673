/*
 * Revokes a provider's EPCS rights on behalf of a signing provider. The constructor checks that
 * the signer may revoke for the target and is the logged-on user. Sign concatenates signer and
 * target data and signs it through two-factor authentication, and a Finish overload then decides
 * whether to delete the target's ProviderEPCS record. The parameterless Finish counts
 * RevokeSignature elements already stored on the target, the one-signature form verifies a single
 * returned signature, and the two-signature form needs two verified signatures from different
 * signers. Sign and Finish write audit records through AuditEntry, whose XML AuditEntryEPCS builds
 * under the RevokeEPCS label.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;

using Neo.Core.Util;

using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;

namespace cyviRix.EPCS
{
  /// <summary>
  /// Keeps the target record apart from the signer, which the base holds as SignerProviderEPCSInfo;
  /// audit, challenge and signing data mix fields from both.
  /// </summary>
  public class EPCSNetRevokeProvider : EPCSNet
  {
    /// <summary>
    /// The ProviderEPCS whose rights are revoked; Finish reads its stored DigitalSignatureXML and
    /// deletes the record when revocation completes.
    /// </summary>
    private ProviderEPCS                  _targetProviderEPCS;

    /// <summary>
    /// The signer is converted to info and handed to the base before either check runs, so the base
    /// constructor has already executed when a check below throws.
    /// </summary>
    public EPCSNetRevokeProvider( PRMServerContext           serverContext,
                                  string                     customerNumber,
                                  string                     signingInstance,
                                  AppService.Core.Models.EPCS.PinTypeEnum  pinType,
                                  string                     loggedOnUserName, 
                                  string                     loggedOnUserDomain, 
                                  string                     loggedOnUserWorkstation,
                                  Guid                       userPRMUid,
                                  ProviderEPCS               signerProviderEPCS,
                                  ProviderEPCS               targetProviderEPCS ) : 
      base( serverContext, 
            customerNumber, 
            signingInstance, 
            pinType, 
            loggedOnUserName, 
            loggedOnUserDomain, 
            loggedOnUserWorkstation, 
            userPRMUid,
            ProviderEPCSToInfo( signerProviderEPCS ) )
    {
      _targetProviderEPCS  = targetProviderEPCS;

      // First check: CanRevokeEPCS must accept the signer's person for the target's ProviderUid in
      // this server context.
      if( !CanRevokeEPCS( signerProviderEPCS.Provider.Person.UserPRMPerson,
                          targetProviderEPCS.ProviderUid,
                          serverContext ) )
      {
        throw new EPCSNetSignatureException( "Provider not authorized to revoke EPCS for this provider." );      
      }

      // Second check: the signer record must belong to the logged-on PRM user passed as
      // userPRMUid; both failures throw the same message.
      if( signerProviderEPCS.ProviderUid != userPRMUid )
      {
        throw new EPCSNetSignatureException( "Provider not authorized to revoke EPCS for this provider." );
      }
    }

    /// <summary>
    /// Decides completion from the target's stored signature XML rather than a new signature; a
    /// missing value returns false without any audit entry.
    /// </summary>
    public override bool Finish()
    {
      try
      {
        if( _targetProviderEPCS.IsDBNullValue( "DigitalSignatureXML" ) )
        {
          return false;
        }

        XDocument           doc           = XDocument.Parse( _targetProviderEPCS.DigitalSignatureXML );
        bool                needsRevoke   = false;
        int                 revokePresent = 0;

        // Counts RevokeSignature elements at any depth and only the count matters: one stored
        // revoke leaves needsRevoke false, two or more set it.
        foreach (XElement element in doc.XPathSelectElements( "//RevokeSignature" ) )
        {
          revokePresent++;
        }

        if( revokePresent >= 2 )
        {
          needsRevoke = true;
        }

        // Looks for any ProviderEPCS whose ProviderUid differs from the target's; when none is
        // found the target needs revocation whatever the count. The lookup runs inside an
        // ObjectContextUnloadType scope for ProviderEPCS that is disposed when the block ends.
        using( new ObjectContextUnloadType(  _targetProviderEPCS.Context, new Type[] { typeof( ProviderEPCS ) } ) )
        {
          if( new ProviderEPCSFactory( _targetProviderEPCS.Context ).FindFirst( "ProviderUid != {0}", 
                                                                                new object[] { _targetProviderEPCS.ProviderUid } ) == null )
          {
            needsRevoke = true;
          }
        }

        // Completion writes two audit entries and then deletes the record; otherwise a single
        // Revoke entry notes one provider's revoke and false is returned.
        if( needsRevoke )
        {
          AuditEntry( AuditLabel, AuditSubTypeEnum.Revoke.ToString(), "Revoke Completed" );
          AuditEntry( AuditLabel, AuditSubTypeEnum.RevokeComplete.ToString(), String.Empty );

          _targetProviderEPCS.Delete();

          return true;
        }

        AuditEntry( AuditLabel, AuditSubTypeEnum.Revoke.ToString(), "Revoke By One Provider Completed" );

        return false;
      }
      catch( Exception ex )
      {
        // Any failure, including a parse error on the stored XML, is audited as FailRevoke and
        // rethrown.
        AuditEntry( AuditLabel, AuditSubTypeEnum.FailRevoke.ToString(), "Failure in writing Audit: " + EPCSNet.GetFullExceptionMessage( ex ) );

        throw ex;
      }
    }

    /// <summary>
    /// Handles one returned revoke signature. A signature that verifies does not by itself delete:
    /// a verified signature while another ProviderEPCS exists leaves needsDelete false, writes one
    /// Revoke entry and returns false.
    /// </summary>
    public bool Finish( XElement revokeSignature )
    {      
      try
      {
        bool                needsRevoke   = false;

        if( revokeSignature == null )
        {
          return false;
        }

        // Digest, certificate and signature value are read by XPath from the element, defaulting
        // to empty strings when absent.
        if( !VerifySignature( XUtil.GetElementValue<string>( revokeSignature, "//DigitalSignature/DigestValue", string.Empty ),
                               XUtil.GetElementValue<string>( revokeSignature, "//DigitalSignature/X509Data", string.Empty ),
                               XUtil.GetElementValue<string>( revokeSignature, "//DigitalSignature/SignatureValue", string.Empty ), 
                               _serverContext,
                               true ) )
        {
          // A failed verification is tolerated only when the target is the logged-on user revoking
          // their own rights with a LocalPin, and that case forces deletion. Any other failure
          // throws, and the catch below audits it as FailRevoke.
          if( ( _targetProviderEPCS.ProviderUid == UserPRMUid ) &&
              ( PinType == AppService.Core.Models.EPCS.PinTypeEnum.LocalPin ) )
          {
            needsRevoke = true;
          }
          else
          {
            throw new EPCSNetSignatureException( "Digital Signature does not verify for Revoke" );
          }
        }

        bool needsDelete = false;

        // Same lookup as in the parameterless Finish: when no other ProviderEPCS exists, the
        // target is deleted.
        using( new ObjectContextUnloadType(  _targetProviderEPCS.Context, new Type[] { typeof( ProviderEPCS ) } ) )
        {
          if( new ProviderEPCSFactory( _targetProviderEPCS.Context ).FindFirst( "ProviderUid != {0}", 
                                                                                new object[] { _targetProviderEPCS.ProviderUid } ) == null )
          {
            needsDelete = true;
          }
        }

        if( needsRevoke )
        {
          needsDelete = true;
        }

        if( needsDelete )
        {
          AuditEntry( AuditLabel, AuditSubTypeEnum.Revoke.ToString(), "Revoke Completed" );
          AuditEntry( AuditLabel, AuditSubTypeEnum.RevokeComplete.ToString(), String.Empty );

          _targetProviderEPCS.Delete();

          return true;
        }

        AuditEntry( AuditLabel, AuditSubTypeEnum.Revoke.ToString(), "Revoke By One Provider Completed" );

        return false;
      }
      catch( Exception ex )
      {
        AuditEntry( AuditLabel, AuditSubTypeEnum.FailRevoke.ToString(), "Failure in writing Audit: " + EPCSNet.GetFullExceptionMessage( ex ) );

        throw ex;
      }
    }

    /// <summary>
    /// Needs two revoke signatures; a null for either returns false with no audit and no delete.
    /// </summary>
    public bool Finish( XElement firstRevokeSignature, XElement secondRevokeSignature )
    {
      if( firstRevokeSignature == null )
      {
        return false;
      }

      if( secondRevokeSignature == null )
      {
        return false;
      }
 
      // Each signature must verify. These failures throw outside the try block, so this method
      // writes no audit entry for them.
      if( !VerifySignature( XUtil.GetElementValue<string>( firstRevokeSignature, "//DigitalSignature/DigestValue", string.Empty ),
                             XUtil.GetElementValue<string>( firstRevokeSignature, "//DigitalSignature/X509Data", string.Empty ),
                             XUtil.GetElementValue<string>( firstRevokeSignature, "//DigitalSignature/SignatureValue", string.Empty ), 
                             _serverContext,
                             true ) )
      {
        throw new EPCSNetSignatureException( "Digital Signature does not verify for Revoke" );
      }
 
      if( !VerifySignature( XUtil.GetElementValue<string>( secondRevokeSignature, "//DigitalSignature/DigestValue", string.Empty ),
                             XUtil.GetElementValue<string>( secondRevokeSignature, "//DigitalSignature/X509Data", string.Empty ),
                             XUtil.GetElementValue<string>( secondRevokeSignature, "//DigitalSignature/SignatureValue", string.Empty ), 
                             _serverContext,
                             true ) )
      {
        throw new EPCSNetSignatureException( "Digital Signature does not verify for Revoke" );
      }

      // SignerUid values are compared as strings; if both elements lack one, both read as empty
      // and count as the same signer, which also throws.
      if( XUtil.GetElementValue<string>( firstRevokeSignature, "//DigitalSignature/SignerUid", string.Empty ) ==
          XUtil.GetElementValue<string>( secondRevokeSignature, "//DigitalSignature/SignerUid", string.Empty ) )
      {
        throw new EPCSNetSignatureException( "Revoke requires two signatures" );
      }

      // Reached only with two verified signatures from different signers; deletion happens without
      // looking for other ProviderEPCS records.
      try
      {
        AuditEntry( AuditLabel, AuditSubTypeEnum.Revoke.ToString(), "Revoke Completed" );
        AuditEntry( AuditLabel, AuditSubTypeEnum.RevokeComplete.ToString(), String.Empty );

        _targetProviderEPCS.Delete();

        return true;
      }
      catch( Exception ex )
      {
        // Audit or delete failures here are recorded under the Revoke subtype and rethrown.
        AuditEntry( AuditLabel, AuditSubTypeEnum.Revoke.ToString(), "Failure in writing Audit: " + EPCSNet.GetFullExceptionMessage( ex ) );

        throw ex;
      }
    }

    /// <summary>
    /// Rejects a signer missing a first name, last name, device authentication user name or DEA,
    /// then checks the target's stored XML; the checks run in this order and the first failure
    /// throws.
    /// </summary>
    private void ValidateData( ProviderEPCSInfo pcs )
    {
      string          message = "Invalid request for signing revoking EPCS";

      if( String.IsNullOrEmpty( pcs.FirstName ) )
      {
        throw new EPCSNetSignatureException( message + ".  Provider must have a First Name specified for the given SPI.");
      }

      if( String.IsNullOrEmpty( pcs.LastName ) )
      {
        throw new EPCSNetSignatureException( message + ".  Provider must have a Last Name specified for the given SPI." );
      }

      if( String.IsNullOrEmpty( pcs.AuthenticationUserName ) )
      {
        throw new EPCSNetSignatureException( message + ".  Provider must have an Device Authentication User Name specified for the given SPI." );
      }

      if( String.IsNullOrEmpty( pcs.DEA ) )
      {
        throw new EPCSNetSignatureException( message + ".  Provider must have a DEA Number specified for the given SPI." );
      }
 
      // The target must have stored signature XML to compare against.
      if( _targetProviderEPCS.IsDBNullValue( "DigitalSignatureXML" ) )
      {
        throw new EPCSNetSignatureException( message + "Signature that enabled Provider EPCS is missing." );
      }

      // Reads a SignerUid from a RevokeSignature in the stored XML, defaulting to Guid.Empty when
      // there is none, so a target with no stored revoke passes the next check unless the signer's
      // ProviderUid is empty.
      Guid                   signerUid = XUtil.GetElementValue<Guid>( XDocument.Parse( _targetProviderEPCS.DigitalSignatureXML ), "//RevokeSignature/DigitalSignature/SignerUid", Guid.Empty );

      // A signer whose ProviderUid matches the stored revoke's SignerUid is rejected.
      if( SignerProviderEPCSInfo.ProviderUid == signerUid )
      {
        throw new EPCSNetSignatureException( message + ".  Provider has already revoked EPCS rights for this Provider." );
      }
    }

    /// <summary>
    /// Builds the string that Sign submits for signing: the signer's SID, uid, user name, last
    /// name, first name, device authentication user name and DEA, then the target's fields, joined
    /// with no separators. Any change in order or content changes the signed data.
    /// </summary>
    private string SignerDataValue
    {
      get
      {
        System.Text.StringBuilder         sb = new System.Text.StringBuilder();

        sb.Append( SignerSID( SignerProviderEPCSInfo.Context, SignerProviderEPCSInfo.ProviderUid ));
        sb.Append( SignerProviderEPCSInfo.ProviderUid.ToString());
        sb.Append( ProviderUserName( SignerProviderEPCSInfo ));
        sb.Append( ProviderLastName( SignerProviderEPCSInfo ));
        sb.Append( ProviderFirstName( SignerProviderEPCSInfo ));
        sb.Append( DeviceAuthenticationUserName( SignerProviderEPCSInfo ));
        sb.Append( SignerProviderEPCSInfo.DEA );
 
        // The target's SID is looked up through the signer's context using the target's
        // ProviderUid; unlike the signer part, the target part has no user name.
        sb.Append( SignerSID( SignerProviderEPCSInfo.Context, _targetProviderEPCS.ProviderUid ));
        sb.Append( _targetProviderEPCS.ProviderUid.ToString());
        sb.Append( _targetProviderEPCS.LastName );
        sb.Append( _targetProviderEPCS.FirstName );
        sb.Append( _targetProviderEPCS.AuthenticationUserName );
        sb.Append( _targetProviderEPCS.DEA );

        return sb.ToString();
      }
    }

    public override string ChallengeText()
    {
      // With FirstName A and LastName B this returns "Revoke EPCS rights for A B".
      return "Revoke EPCS rights for " + _targetProviderEPCS.FirstName + " " + _targetProviderEPCS.LastName;
    }

    /// <summary>
    /// Signs the revocation as the signer. Validation is skipped when signer and target are the
    /// same provider, so self-revocation needs no name, DEA or prior-signature checks.
    /// </summary>
    public override XElement Sign()
    {
      try
      {
        if( SignerProviderEPCSInfo.ProviderUid != _targetProviderEPCS.ProviderUid )
        {
          ValidateData( SignerProviderEPCSInfo );
        }

        // The dictionary holds one entry keyed by the signer's ProviderUid, and only the first
        // returned element is used as the revoke signature.
        Dictionary<Guid, string>             dict = new Dictionary<Guid, string>();

        dict.Add( SignerProviderEPCSInfo.ProviderUid, 
                  SignerDataValue );

        XElement             revokeSignature = SignTwoFactorAuthentication( dict )[0];

        AuditEntry( AuditLabel, AuditSubTypeEnum.Signed.ToString(), String.Empty );

        return revokeSignature;
      }
      catch( EPCSNetPRMLoginException e )
      {
        // The two login exception catches must stay ahead of the general one; each failure is
        // audited with its own subtype and rethrown.
        AuditEntry( AuditLabel, AuditSubTypeEnum.FailPRMLogin.ToString(), e.Message );

        throw e;
      }
      catch( EPCSNetTFALoginException e )
      {
        AuditEntry( AuditLabel, AuditSubTypeEnum.FailTFALogin.ToString(), e.Message );

        throw e;
      }
      catch( Exception ex )
      {
        AuditEntry( AuditLabel, AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to sign: " + EPCSNet.GetFullExceptionMessage( ex ) );

        throw ex;
      }
    }

    protected override string AuditLabel
    {
      get
      {
        return "RevokeEPCS";
      }
    }
 
    protected override Guid AuditProviderUid
    {
      get 
      {
        // Audit rows are attributed to the signer, while AuditEntryEPCS puts the target under
        // Provider.
        return SignerProviderEPCSInfo.ProviderUid;
      }
    }
 

    protected override Guid AuditVisitUid
    {
      get 
      {
        // Always Guid.Empty for revocation audits, as is AuditPatientUid.
        return Guid.Empty;
      }
    }
 
    protected override Guid AuditPatientUid
    {
      get 
      {
        return Guid.Empty;
      }
    }

    /// <summary>
    /// Builds the audit document: an EPCS block with the target under Provider and the signer under
    /// Vouch, wrapped in results/eRxAudit together with the logged-on user's identity.
    /// </summary>
    protected override XDocument AuditEntryEPCS( string AuditType, string AuditSubType, string AuditDetails )
    {
      DateTime reportedDateTime = DateTime.UtcNow;

      XDocument epcs = XDocument.Parse( "<EPCS/>" );
      epcs.Root.Add( new XElement( "Details", AuditDetails ) );
      epcs.Root.Add( new XElement( "TransmitStatus", String.Empty ) );
      epcs.Root.Add( new XElement( "PinType", PinType.ToString() ) );
      // The Provider block carries the target's fields but takes DigitalSignature from the
      // signer's info, written as empty when that is null or empty.
      epcs.Root.Add( new XElement( "Provider",
                                   new XElement( "ProviderUid", _targetProviderEPCS.ProviderUid.ToString() ),
                                   new XElement( "LastName", _targetProviderEPCS.LastName ),
                                   new XElement( "FirstName", _targetProviderEPCS.FirstName ),
                                   new XElement( "AuthenticationUserName", _targetProviderEPCS.AuthenticationUserName ),
                                   new XElement( "DEA", _targetProviderEPCS.DEA ),
                                   new XElement( "DigitalSignature", (String.IsNullOrEmpty( SignerProviderEPCSInfo.DigitalSignatureXML ) ? String.Empty : SignerProviderEPCSInfo.DigitalSignatureXML ) )
                   ));
      epcs.Root.Add( new XElement( "Vouch",
                                   new XElement( "ProviderUid", SignerProviderEPCSInfo.ProviderUid.ToString() ),
                                   new XElement( "LastName", SignerProviderEPCSInfo.LastName ),
                                   new XElement( "FirstName", SignerProviderEPCSInfo.FirstName ),
                                   new XElement( "AuthenticationUserName", SignerProviderEPCSInfo.AuthenticationUserName ),
                                   new XElement( "DEA", SignerProviderEPCSInfo.DEA )
                   ));

      // ReportedDateTime is UTC in the current culture's short date and time formats, so it has no
      // seconds; AuditData holds the EPCS document as escaped text, not as child elements.
      XDocument audit = XDocument.Parse( "<results/>" );
      audit.Root.Add( new XElement( "eRxAudit",
                                    new XElement( "AuditType", AuditType ),
                                    new XElement( "AuditSubType", AuditSubType ),
                                    new XElement( "UserName", LoggedOnUserName ),
                                    new XElement( "Domain", LoggedOnUserDomain ),
                                    new XElement( "Workstation", LoggedOnUserWorkstation ),
                                    new XElement( "UserPRMUid", UserPRMUid.ToString() ), 
                                    new XElement( "UserPRMUserName", UserPRMUserName ),
                                    new XElement( "SignerUserName", SignerUserName ),
                                    new XElement( "ProviderUid", AuditProviderUid ),
                                    new XElement( "CustomerNumber", CustomerNumber ),
                                    new XElement( "SigningInstance", SigningInstance ),
                                    new XElement( "ReportedDateTime", reportedDateTime.ToShortDateString() + " " + reportedDateTime.ToShortTimeString() ),
                                    new XElement( "AuditData", epcs.ToString() )
                   ));

      return audit;
    }

    protected override string HTMLDisplayTitle
    {
      get 
      {
        // Title for the HTML display of the vouch signature; the notice below is empty.
        return "Vouch Signature for Revoking EPCS";
      }
    }

    protected override string HTMLDisplayNotice
    {
      get 
      {
        return String.Empty;
      }
    }



  }
}
