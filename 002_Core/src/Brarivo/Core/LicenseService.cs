using System.Text.Json;
namespace Brarivo.Core;
/// <summary>Edition state of one data folder: a 14-day trial from the first start, then Free unless a valid serial is stored.</summary>
public sealed class LicenseService
{
 sealed class Stored{public DateTimeOffset TrialStart{get;set;}public bool ExpiredNoticeDismissed{get;set;}public string? Serial{get;set;}}
 readonly string _file;readonly Stored _s;
 public LicenseFeatures Features{get;}=new();
 public bool TrialStartedNow{get;}
 public DateTimeOffset TrialEnds=>_s.TrialStart.AddDays(14);
 public bool TrialExpiredNoticePending{get;private set;}
 public LicenseService(string folder,Func<DateTimeOffset>? clock)
 {Directory.CreateDirectory(folder);_file=Path.Combine(folder,"license.json");var now=(clock??(()=>DateTimeOffset.UtcNow))();
  TrialStartedNow=!File.Exists(_file);_s=TrialStartedNow?new Stored{TrialStart=now}:JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file))!;if(TrialStartedNow)Save();
  // A stored serial is checked again at every start, so only a serial the validator accepts gives Pro.
  if(_s.Serial is {} serial&&LicenseValidator.TryValidate(serial,out _))Features.SetState(LicenseState.Pro);
  else if(now<TrialEnds)Features.SetState(LicenseState.Trial);
  else{Features.SetState(LicenseState.Free);TrialExpiredNoticePending=!_s.ExpiredNoticeDismissed;}}
 public bool Activate(string serial){if(!LicenseValidator.TryValidate(serial,out _))return false;_s.Serial=serial;Save();Features.SetState(LicenseState.Pro);TrialExpiredNoticePending=false;return true;}
 /// <summary>Records that the trial-ended notice was shown, so it does not show again after a restart.</summary>
 public void DismissTrialExpiredNotice(){TrialExpiredNoticePending=false;_s.ExpiredNoticeDismissed=true;Save();}
 void Save()=>File.WriteAllText(_file,JsonSerializer.Serialize(_s));
}
/// <summary>The feature table for the current edition; Trial and Pro have every feature.</summary>
public sealed class LicenseFeatures
{
 static readonly Feature[] Free=[Feature.BasicSchedule,Feature.ProjectView,Feature.PersonView,Feature.PdfExport,Feature.PngExport];
 public LicenseState State{get;private set;}=LicenseState.Free;
 public bool IsPro=>State is LicenseState.Trial or LicenseState.Pro;
 public bool IsAvailable(Feature feature)=>IsPro||Free.Contains(feature);
 /// <summary>Changes the state of the running instance only; nothing is written.</summary>
 public void SetState(LicenseState state)=>State=state;
}
public sealed record LicenseStatus(bool AllowEdit)
{
 public static LicenseStatus Evaluate(LicenseFeatures features,Workspace workspace)=>new(features.IsAvailable(Feature.CustomViewTemplate));
}
