using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace VltkControlCenter.Services
{
    /// <summary>
    /// Açık rıza dayanağı. Tanıtım amaçlı bir bildirim göstermeden önce kullanıcıya
    /// açıkça sorulur; onay, bildirim metninin sürümüyle birlikte diske kaydedilir.
    /// </summary>
    public static class PromotionConsent
    {
        /// <summary>
        /// Fixed when the type is first used, from DataRoot as resolved at that time.
        /// </summary>
        private static readonly string ConsentPath = Path.Combine(AppDataPaths.DataRoot, "lisans-pazarlama-onay.json");

        /// <summary>Bildirim metni (bu sayıyla eşleşirse daha fazla sorma). Metin
        /// değişirse bu sayı artırılır; eski onay geçersizleşir ve yeniden sorulur.</summary>
        private const int CurrentNoticeVersion = 10;

        /// <summary>
        /// Rıza henüz alınmadıysa kullanıcıya sorar; onayı diske kaydeder.
        /// Dönüş: pazarlama bildirimi gösterilebilir mi?
        /// </summary>
        public static bool EnsureAccepted()
        {
            // A stored consent with a matching notice version skips the dialog. A consent for an
            // older version asks again.
            if (HasCurrentConsent())
                return true;

            const string msg =
                "SYDENOR MMORPG Kontrol Merkezi, kurulu hesaplarınız için sürüm ve lisans yenileme " +
                "hatırlatmaları gösterebilir.\n\n" +
                "SYDENOR ürünleri, güncellemeleri, lisans yenilemeleri ve özel indirim/teklif " +
                "duyuruları gösterebilir.\n\n" +
                "Bu bildirimleri yalnızca siz bilerek açarsanız gösteririz. Tercihinizi daha " +
                "sonra Ayarlar bölümünden değiştirebilirsiniz.\n\n" +
                "Bildirim göndermemizi istiyor musunuz?";

            // The default button is No, so pressing Enter declines. A decline is not saved, so the
            // question returns on the next call.
            var result = MessageBox.Show(msg, "Bildirim Tercihi", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return false;

            try
            {
                Directory.CreateDirectory(AppDataPaths.DataRoot);
                // Stores the version that HasCurrentConsent compares, along with the UTC time of
                // acceptance.
                var payload = new { noticeVersion = CurrentNoticeVersion, acceptedAt = DateTimeOffset.UtcNow };
                File.WriteAllText(ConsentPath, JsonSerializer.Serialize(payload));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Onay kaydedilemedi: " + ex.Message, "Kontrol Merkezi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // If saving fails, this returns false even though the user agreed, so no notice is
                // shown without a stored consent.
                return false;
            }
        }

        public static bool HasCurrentConsent()
        {
            try
            {
                if (!File.Exists(ConsentPath)) return false;
                using var doc = JsonDocument.Parse(File.ReadAllText(ConsentPath));
                return doc.RootElement.TryGetProperty("noticeVersion", out var v)
                       && v.TryGetInt32(out var version)
                       && version == CurrentNoticeVersion;
            }
            catch
            {
                // A missing, unreadable or malformed file, or a non-integer version, all count as
                // no consent.
                return false;
            }
        }
    }
}
