using System.Security.AccessControl;
using Agent.Common;
using Agent.Constants;
using Agent.ProcessMonitor;
using Agent.Reports;
using Agent.Reports.Alert;
using Agent.Reports.AuditReport;
using Agent.Reports.ServerReport;
using Agent.Reports.ServerReport.OndemandReport;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FileAuditPlusAgent.Tests
{
    // The rules the jobs rest on: profile and alert matching, access rights, the wording of inherited rules
    [Collection("agent")]
    public class RuleTests
    {
        private const string Finance = AgentFixture.Device + @"\FINANCE\";
        private readonly AgentFixture agent;

        public RuleTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        private static JObject Folder(long id, string path, string location)
        {
            return new JObject { ["SHARE_ID"] = id, ["LOCAL_PATH"] = path, ["LOCATION"] = location, ["OBJECT_TYPE"] = "SHARE", ["IS_SHARE"] = true };
        }

        private static JObject Profile(long id)
        {
            return new JObject
            {
                ["REPORTPROFILE_ID"] = id, ["REPORTPROFILE_NAME"] = "rules " + id, ["IS_ENABLED"] = true, ["ReportID"] = 640,
                ["ALL_ACTIONS"] = false, ["ActionList"] = new JArray(1, 2), ["ALL_FILETYPES"] = false, ["FileTypeList"] = new JArray("xlsx"),
                ["ALL_USERS"] = false, ["UserList"] = new JArray("S-1-5-21-7-7-7-1001"), ["ALL_SHARES"] = false, ["MONITOR_TYPE"] = 2,
                ["FolderList"] = new JArray(Folder(11, @"..\VOLUME1\FINANCE", @"\\FILESRV\Finance"),
                                            Folder(13, @"..\VOLUME1\FINANCE\2026", @"\\FILESRV\Finance2026"))
            };
        }

        private static Event Audited(string driverEvent)
        {
            Event evt = AgentFixture.NewEvent(driverEvent);
            AuditAction.Validate(evt);
            return evt;
        }

        [Fact]
        public void ProfileMatchesItsFoldersActionsFileTypesUsersAndObjects()
        {
            AuditProfile profile = new AuditProfile(Profile(901).ToString());
            try
            {
                Event inSubShare = Audited(AgentFixture.DriverEvent(AccessType.Write, Finance + @"2026\Q1.XLSX"));
                Assert.True(profile.Validate(inSubShare));
                Assert.Equal(13L, inSubShare.eventMap[EventVariable.FolderID]);
                Assert.Equal(@"..\VOLUME1\FINANCE\2026\Q1.XLSX", inSubShare.eventMap[EventVariable.OldFileName]);
                Assert.Equal(@"\\FILESRV\Finance2026\Q1.XLSX", inSubShare.eventMap[EventVariable.CurrentSharePath]);
                Assert.Equal(901L, inSubShare.eventMap[EventVariable.ProfileID]);
                Assert.Equal(640L, inSubShare.eventMap[EventVariable.ReportID]);
                Event inShare = Audited(AgentFixture.DriverEvent(AccessType.Create, Finance + "top.xlsx"));
                Assert.True(profile.Validate(inShare));
                Assert.Equal(11L, inShare.eventMap[EventVariable.FolderID]);

                Assert.False(profile.Validate(Audited(AgentFixture.DriverEvent(AccessType.Delete, Finance + "a.xlsx"))));
                Assert.False(profile.Validate(Audited(AgentFixture.DriverEvent(AccessType.Write, Finance + "a.docx"))));
                Assert.False(profile.Validate(Audited(AgentFixture.DriverEvent(AccessType.Write, Finance + "a.xlsx", sid: "S-1-5-21-7-7-7-2002"))));
                Assert.False(profile.Validate(Audited(AgentFixture.DriverEvent(AccessType.Write, AgentFixture.Device + @"\PROJECTS\a.xlsx"))));
                Event folderEvent = Audited(AgentFixture.DriverEvent(AccessType.Write, Finance + "folder.xlsx"));
                folderEvent.eventMap[EventVariable.IsDirectory] = true;
                Assert.False(profile.Validate(folderEvent));
            }
            finally
            {
                profile.DeleteProfile();
            }
            Assert.Null(FolderManager.getFolderByID(13));
            Assert.NotNull(FolderManager.getFolderByID(11));

            JObject disabled = Profile(902);
            disabled["IS_ENABLED"] = false;
            AuditProfile disabledProfile = new AuditProfile(disabled.ToString());
            Assert.False(disabledProfile.Validate(Audited(AgentFixture.DriverEvent(AccessType.Write, Finance + "a.xlsx"))));
            disabledProfile.DeleteProfile();
        }

        [Fact]
        public void AlertProfileMarksItsEventsAndCountsThemBySource()
        {
            JObject conf = Profile(903);
            conf["FileTypeList"] = new JArray("txt");
            conf["ALL_USERS"] = true;
            conf["AlertConfigurations"] = new JObject { ["SEVERITY"] = 2, ["IS_EMAIL_NOTIFY"] = false };
            AlertProfile immediate = new AlertProfile(conf.ToString());
            conf["REPORTPROFILE_ID"] = 904;
            conf["AlertConfigurations"]["THRESHOLD"] = new JObject { ["IS_THRESHOLD_ENABLED"] = true, ["THRESH_COUNT"] = 2, ["TIME_INTERVAL"] = 1, ["SOURCE_TYPE"] = "SameProcess" };
            AlertProfile byProcess = new AlertProfile(conf.ToString());
            try
            {
                Event first = Audited(AgentFixture.DriverEvent(AccessType.Create, Finance + "one.txt", sid: "S-1-5-21-7-7-7-4001"));
                Assert.True(immediate.Validate(first));
                Assert.Equal(2L, first.eventMap[EventVariable.Severity]);
                Assert.Equal(false, first.eventMap[EventVariable.IsEmailNotificationEnabled]);
                Assert.Equal((long)ProfileType.AlertProfile, first.eventMap[EventVariable.ProfileType]);

                Assert.False(byProcess.Validate(Audited(AgentFixture.DriverEvent(AccessType.Create, Finance + "one.txt", sid: "S-1-5-21-7-7-7-4001"))));
                Assert.False(byProcess.Validate(Audited(AgentFixture.DriverEvent(AccessType.Create, Finance + "two.txt", image: AgentFixture.Device + @"\Tools\other.exe"))));
                Event second = Audited(AgentFixture.DriverEvent(AccessType.Create, Finance + "three.txt", sid: "S-1-5-21-7-7-7-4002"));
                Assert.True(byProcess.Validate(second));
                Assert.NotNull(second.eventMap[EventVariable.TUID]);
                Assert.Equal(2, ((System.Collections.Generic.Queue<Event>)second.eventMap[EventVariable.SuspiciousEvents]).Count);
            }
            finally
            {
                immediate.DeleteProfile();
                byProcess.DeleteProfile();
            }
        }

        // a share on a drive the driver has not named yet has no device path until it has
        [Fact]
        public void FolderOnADriveNotYetMappedHasNoDevicePath()
        {
            Assert.Null(DeviceDriverUtil.GetFolderDevicePathFromLocalPath(@"..\VOLUME9\SALES"));
            Assert.Equal(AgentFixture.Device + @"\FINANCE", DeviceDriverUtil.GetFolderDevicePathFromLocalPath(@"..\VOLUME1\FINANCE"));
        }

        [Fact]
        public void AccessRightsNameTheGrantedPermissionsAsWindowsDoes()
        {
            AccessRights full = new AccessRights(FileSystemRights.FullControl);
            Assert.Equal("Full control, Modify, Read & execute, List folder contents, Read, Write", full.ToString(true));
            Assert.Equal("Full control, Modify, Read & execute, Read, Write", full.ToString(false));
            Assert.Equal("Read & execute, List folder contents, Read", new AccessRights(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize).ToString(true));

            AccessRights genericRead = new AccessRights(0x80000000L);
            Assert.True(genericRead.Matches(AccessRights.AccessRightsEnum.Read));
            Assert.False(genericRead.Matches(AccessRights.AccessRightsEnum.Write));
            Assert.True(new AccessRights(0x10000000L).Matches(AccessRights.AccessRightsEnum.FullControl));
            Assert.False(new AccessRights(0x40000000L | 0x20000000L | 0x80000000L).Matches(AccessRights.AccessRightsEnum.Modify));

            AccessRights special = new AccessRights(FileSystemRights.ReadAttributes);
            Assert.Equal("Special permissions", special.ToString(false));
            Assert.True(special.Matches(AccessRights.AccessRightsEnum.AnyControl));
            Assert.False(new AccessRights(0L).Matches(AccessRights.AccessRightsEnum.AnyControl));
        }

        [Theory]
        [InlineData(InheritanceFlags.None, PropagationFlags.None, "This folder only")]
        [InlineData(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, "This folder, subfolders and files")]
        [InlineData(InheritanceFlags.ContainerInherit, PropagationFlags.None, "This folder and subfolders")]
        [InlineData(InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, "This folder and files")]
        [InlineData(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, "Subfolders and files only")]
        [InlineData(InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, "Subfolders only")]
        [InlineData(InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, "Files only")]
        public void InheritedRulesApplyToWhatWindowsSays(InheritanceFlags inheritance, PropagationFlags propagation, string appliesTo)
        {
            Assert.Equal(appliesTo, FolderPermissionsReport.GetAppliesTo((int)propagation, (int)inheritance));
        }
    }
}
