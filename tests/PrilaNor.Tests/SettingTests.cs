using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

using jp.torlatix.app.tunnel.data;
using jp.torlatix.app.tunnel.setting;

namespace jp.torlatix.app.tunnel.tests
{
    [Collection("PrilaNor")]
    public class SettingTests
    {
        private readonly SshdFixture Fixture;

        public SettingTests(SshdFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>A manager over an empty settings folder, as at the first start.</summary>
        private static PrilaNorSettingManager newManager()
        {
            var manager = new PrilaNorSettingManager();
            foreach (var name in new[] { "DisplaySetting.xml", "TransferProfileSetting.xml" })
            {
                File.Delete(manager.SettingFileDirectory + name);
            }
            return manager;
        }

        [Fact]
        public void profiles_and_display_columns_are_saved_and_read_back()
        {
            var manager = newManager();
            manager.TransferProfileSetting.TransferProfileList.Add(Fixture.profile("保存", "rsa_3des.sshcom", null));
            manager.DisplaySetting.TransferInformationDisplayColumnList.Add(TransferInformationDisplayColumn.State);
            manager.saveTransferProfileSetting();
            manager.saveDisplaySetting();

            var reread = new PrilaNorSettingManager();
            var profile = reread.TransferProfileSetting.TransferProfileList.Single();
            Assert.Equal("保存", profile.Name);
            Assert.Equal(Fixture.Port, profile.TunnelPort);
            Assert.Null(profile.TunnelPassphrase);
            Assert.Equal(new[] { TransferInformationDisplayColumn.State }, reread.DisplaySetting.TransferInformationDisplayColumnList.ToArray());
            Assert.False(reread.TransferProfileSetting.isChanged);
            Assert.False(reread.DisplaySetting.isChanged);
        }

        [Fact]
        public void merge_of_an_edited_copy_saves_raises_and_keeps_the_profiles()
        {
            var manager = newManager();
            var added = Fixture.profile("コピー前に追加", "rsa_3des.sshcom", null);
            manager.TransferProfileSetting.TransferProfileList.Add(added);
            var raised = new List<string>();
            manager.DisplaySetting.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            var copy = manager.copy();
            copy.DisplaySetting.TransferInformationDisplayColumnList.Add(TransferInformationDisplayColumn.Name);
            Assert.Empty(manager.DisplaySetting.TransferInformationDisplayColumnList);
            manager.merge(copy);

            Assert.Contains("TransferInformationDisplayColumnList", raised);
            Assert.Same(added, manager.TransferProfileSetting.TransferProfileList.Single());
            var reread = new PrilaNorSettingManager();
            Assert.Equal(new[] { TransferInformationDisplayColumn.Name }, reread.DisplaySetting.TransferInformationDisplayColumnList.ToArray());
            Assert.Equal("コピー前に追加", reread.TransferProfileSetting.TransferProfileList.Single().Name);
        }

        [Fact]
        public void nothing_is_written_while_unchanged()
        {
            var manager = newManager();
            Assert.False(manager.DisplaySetting.isChanged);
            manager.saveDisplaySetting();
            manager.saveTransferProfileSetting();
            Assert.False(File.Exists(manager.SettingFileDirectory + "DisplaySetting.xml"));
            Assert.False(File.Exists(manager.SettingFileDirectory + "TransferProfileSetting.xml"));
        }
    }
}
