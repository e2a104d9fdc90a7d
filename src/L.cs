/*
 * Supplies translated interface text for ten languages from a table built once, during type
 * initialization. Build turns each language's '|'-separated key and value list into a dictionary
 * with Pairs. The Project, Crop, Extra, Device and ProfileLabels helpers then write more keys into
 * those same dictionaries, some by named parameter and some by position. Initialize maps a
 * requested or operating-system culture name onto one supported code, and UseLanguage takes a code
 * as given; both set the shared Language property that T reads. T falls back from the current
 * language to English and then to the key text, so a missing translation yields readable text
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelsaTec.Scan {
    /// <summary>
    /// All state is static. The translation table is built once and nothing in this class changes
    /// it after Build returns. Language is the only value that changes, and every caller in the
    /// process shares it.
    /// </summary>
    internal static class L {
        /// <summary>
        /// These are the codes Initialize can choose from, checked in this order, and the first
        /// match wins. Build creates a table for every code listed here, so UseLanguage keeps any
        /// of these values instead of falling back to English.
        /// </summary>
        public static readonly string[] SupportedLanguages = new[]{"en","zh-CN","zh-TW","es","fr","de","ja","ko","pt-BR","ru"};
        /// <summary>
        /// Display names written in each language's own script, aligned by index with
        /// SupportedLanguages, so index 2 is the name shown for zh-TW.
        /// </summary>
        public static readonly string[] LanguageNames = new[]{"English","简体中文","繁體中文","Español","Français","Deutsch","日本語","한국어","Português (Brasil)","Русский"};
        /// <summary>
        /// The outer dictionary is keyed by language code and the inner one by string key, and both
        /// compare keys with ordinal ignore-case, so "ZH-tw" reaches the zh-TW table. Because the
        /// table is built in a static initializer, an exception inside Build surfaces as a
        /// TypeInitializationException on the first use of L.
        /// </summary>
        private static readonly Dictionary<string,Dictionary<string,string>> all = Build();
        /// <summary>
        /// Null until Initialize or UseLanguage runs, and T treats null as English. Initialize
        /// stores the casing used in SupportedLanguages, while UseLanguage stores whatever casing
        /// the caller passed.
        /// </summary>
        public static string Language { get; private set; }

        /// <summary>
        /// Chooses the language in three stages: an exact or base-language match against
        /// SupportedLanguages, then a rule for Chinese, then English. For example, "fr-CA" gives
        /// "fr" because it starts with "fr-", and "pt-PT" gives "pt-BR" because the base of "pt-BR"
        /// is "pt". A bare "pt" gives "en", since it neither equals "pt-BR" nor starts with "pt-".
        /// </summary>
        public static void Initialize(string requested) {
            string requestedCode = requested;
            // A null, empty or whitespace-only argument falls back to the operating system's UI
            // culture name, such as "de-DE", which then goes through the same matching.
            if (string.IsNullOrWhiteSpace(requestedCode))
                requestedCode = CultureInfo.CurrentUICulture.Name;
            // Walks the codes in array order and returns on the first hit, so an earlier entry
            // shadows later ones. A request of "en-GB" stops at "en" without checking any other
            // code.
            foreach (string code in SupportedLanguages) {
                // The base-language test is skipped for any request that starts with "zh-".
                // Otherwise "zh-HK" or "zh-SG" would start with "zh-" and match zh-CN, the first
                // Chinese entry. Exact requests such as "zh-TW" still match through the first
                // condition.
                if (string.Equals(code, requestedCode, StringComparison.OrdinalIgnoreCase) ||
                    (requestedCode.StartsWith(code.Split('-')[0] + "-", StringComparison.OrdinalIgnoreCase) &&
                     !requestedCode.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))) {
                    // Stores the entry from the array rather than the request, so "EN" is recorded
                    // as "en" and "Fr-ca" as "fr".
                    Language = code;
                    return;
                }
            }
            // Reached by requests that start with "zh" but had no exact match, including a bare
            // "zh". Any request containing TW or HK anywhere, such as "zh-HK" or "zh-Hant-TW",
            // maps to zh-TW, and others such as "zh-SG" or "zh-Hans" map to zh-CN. The IndexOf
            // test is a case-insensitive substring search, not a parse of the region. Every other
            // unmatched request becomes English, so Initialize only ever stores a value from
            // SupportedLanguages.
            if (requestedCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                Language = requestedCode.IndexOf("TW", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    requestedCode.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0 ? "zh-TW" : "zh-CN";
            else Language = "en";
        }
        /// <summary>
        /// Unlike Initialize, this does no base-language or Chinese mapping: "fr-CA" is not a table
        /// key and becomes "en". "FR" is accepted and kept exactly as typed, and lookups still work
        /// because the table ignores case.
        /// </summary>
        public static void UseLanguage(string code) { Language = all.ContainsKey(code) ? code : "en"; }
        /// <summary>
        /// Looks up a key in the current language, then in English, then returns the key itself.
        /// With Language "de" and a key missing only from the German table, the English text comes
        /// back. A key missing from every table is returned unchanged, so callers always get
        /// displayable text instead of null.
        /// </summary>
        public static string T(string key) {
            Dictionary<string,string> d;
            string value;
            // The null check keeps TryGetValue from being given a null language. A Language that
            // is not a table key falls through to the English lookup below instead of failing.
            if (Language != null && all.TryGetValue(Language, out d) && d.TryGetValue(key, out value)) return value;
            // Indexing "en" directly relies on Build creating the English table. Key comparison is
            // case-insensitive here too, because Pairs builds every inner dictionary with an
            // ignore-case comparer.
            return all["en"].TryGetValue(key, out value) ? value : key;
        }
        /// <summary>
        /// Assembles all translations. The Pairs calls must come first, because each helper
        /// afterward looks up r by language code and adds keys to the dictionary Pairs returned. A
        /// helper run before that language's Pairs call would find no entry and throw
        /// KeyNotFoundException. Assignments overwrite, so if a helper key repeated a Pairs key,
        /// the helper's text would win.
        /// </summary>
        private static Dictionary<string,Dictionary<string,string>> Build() {
            // The ignore-case comparer lets T and UseLanguage accept language codes in any casing.
            var r = new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);
            // Each base list alternates key and value, separated by '|'. The English list is also
            // the fallback for every key another language leaves out. A value must never contain
            // '|': the split would shift every later key and value by one, silently pairing labels
            // with the wrong keys. Entries such as selected_count and blank_removed contain a {0}
            // placeholder for a count the caller supplies.
            r["en"] = Pairs("app|WelsaTec Scan|tagline|Turn paper and images into clean, dependable documents.|privacy|Private by default: processing stays on this computer and source files are never overwritten.|language|Interface language|scan|Scan with WIA|import|Import images|rotate_left|Rotate left|rotate_right|Rotate right|move_up|Move up|move_down|Move down|duplicate|Duplicate page|delete|Delete|organize|Page order|reverse|Reverse|interleave|Interleave fronts and backs|alt_interleave|Interleave reversed backs|export_pdf|Save PDF|export_images|Export images|pages|Pages|page|Page|no_pages|No pages yet|preview|Document preview|enhance|Clean up pages|preset|Preset|document|Document|receipt|Receipt|photo|Photo|deskew|Straighten automatically|crop_white|Trim white margins|clean_background|Clean background|grayscale|Grayscale|blackwhite|Black and white|remove_blank|Remove blank pages|brightness|Brightness|contrast|Contrast|apply_selected|Apply to selected|apply_all|Apply to all pages|reset|Reset to original|undo|Undo|ready|Ready|scanning|Waiting for the scanner…|importing|Importing pages…|processing|Processing pages…|saving|Writing verified output…|saved|Saved successfully|select_page|Select one or more pages first.|device_unavailable|No WIA scanner was available. You can still import document photos or images.|add_pages|Scan or import pages to begin.|confirm_delete|Delete the selected pages from this workspace? Original files will not be changed.|error|The operation could not be completed.|pdf_options|PDF options|quality|Image quality|page_size|Page size|match_image|Match each image|title|Document title|author|Author|save_pdf|Save PDF|cancel|Cancel|estimate|Estimated size|modified|Adjusted|original|Original|selected_count|{0} pages selected|blank_removed|Removed {0} blank pages.|wia_hint|Uses the Windows WIA device dialog so feeder, duplex and device-specific settings remain available.|files_filter|Document images|local_only|No cloud upload or account required.|zoom_fit|Fit page|scanner_dialog|The scanner may open its own settings window.|all_pages|All pages|current_pages|Selected pages");
            r["zh-CN"] = Pairs("app|WelsaTec 文档扫描|tagline|把纸张和图片变成清晰、可靠的文档。|privacy|默认保护隐私：所有处理都在本机完成，绝不覆盖源文件。|language|界面语言|scan|使用 WIA 扫描|import|导入图片|rotate_left|向左旋转|rotate_right|向右旋转|move_up|上移|move_down|下移|duplicate|复制页面|delete|删除|organize|页面顺序|reverse|反转顺序|interleave|交错排列正反面|alt_interleave|交错排列反向反面|export_pdf|保存 PDF|export_images|导出图片|pages|页面|page|第|no_pages|尚无页面|preview|文档预览|enhance|页面校正|preset|预设|document|文档|receipt|票据|photo|照片|deskew|自动纠偏|crop_white|裁去白边|clean_background|清理背景|grayscale|灰度|blackwhite|黑白|remove_blank|移除空白页|brightness|亮度|contrast|对比度|apply_selected|应用到所选页面|apply_all|应用到全部页面|reset|恢复原始页面|undo|撤销|ready|就绪|scanning|正在等待扫描仪…|importing|正在导入页面…|processing|正在处理页面…|saving|正在写入并验证输出…|saved|保存成功|select_page|请先选择一个或多个页面。|device_unavailable|没有可用的 WIA 扫描仪。您仍可导入文档照片或图片。|add_pages|请扫描或导入页面以开始。|confirm_delete|要从当前工作区删除所选页面吗？源文件不会改变。|error|无法完成此操作。|pdf_options|PDF 选项|quality|图像质量|page_size|页面尺寸|match_image|匹配每张图片|title|文档标题|author|作者|save_pdf|保存 PDF|cancel|取消|estimate|估计大小|modified|已校正|original|原始|selected_count|已选择 {0} 页|blank_removed|已移除 {0} 个空白页。|wia_hint|使用 Windows WIA 设备窗口，因此仍可使用进纸器、双面扫描和设备专用设置。|files_filter|文档图片|local_only|无需云端上传或账户。|zoom_fit|适合页面|scanner_dialog|扫描仪可能会打开自己的设置窗口。|all_pages|全部页面|current_pages|所选页面");
            r["zh-TW"] = Pairs("app|WelsaTec 文件掃描|tagline|將紙張與圖片整理成清晰、可靠的文件。|privacy|預設保護隱私：所有處理皆在本機完成，絕不覆寫來源檔案。|language|介面語言|scan|使用 WIA 掃描|import|匯入圖片|rotate_left|向左旋轉|rotate_right|向右旋轉|move_up|上移|move_down|下移|duplicate|複製頁面|delete|刪除|organize|頁面順序|reverse|反轉順序|interleave|交錯排列正反面|alt_interleave|交錯排列反向背面|export_pdf|儲存 PDF|export_images|匯出圖片|pages|頁面|page|第|no_pages|尚無頁面|preview|文件預覽|enhance|頁面校正|preset|預設|document|文件|receipt|收據|photo|相片|deskew|自動校正傾斜|crop_white|裁去白邊|clean_background|清理背景|grayscale|灰階|blackwhite|黑白|remove_blank|移除空白頁|brightness|亮度|contrast|對比|apply_selected|套用至所選頁面|apply_all|套用至全部頁面|reset|還原原始頁面|undo|復原|ready|就緒|scanning|正在等待掃描器…|importing|正在匯入頁面…|processing|正在處理頁面…|saving|正在寫入並驗證輸出…|saved|儲存成功|select_page|請先選取一個或多個頁面。|device_unavailable|沒有可用的 WIA 掃描器。您仍可匯入文件相片或圖片。|add_pages|請掃描或匯入頁面以開始。|confirm_delete|要從目前工作區刪除所選頁面嗎？來源檔案不會改變。|error|無法完成此操作。|pdf_options|PDF 選項|quality|影像品質|page_size|頁面尺寸|match_image|符合每張圖片|title|文件標題|author|作者|save_pdf|儲存 PDF|cancel|取消|estimate|預估大小|modified|已校正|original|原始|selected_count|已選取 {0} 頁|blank_removed|已移除 {0} 個空白頁。|wia_hint|使用 Windows WIA 裝置視窗，因此仍可使用送紙器、雙面掃描與裝置專用設定。|files_filter|文件圖片|local_only|不需上傳雲端或建立帳戶。|zoom_fit|符合頁面|scanner_dialog|掃描器可能會開啟自己的設定視窗。|all_pages|全部頁面|current_pages|所選頁面");
            r["es"] = Pairs("app|WelsaTec Scan|tagline|Convierte papel e imágenes en documentos limpios y fiables.|privacy|Privacidad predeterminada: todo se procesa en este equipo y nunca se sobrescriben los originales.|language|Idioma de la interfaz|scan|Escanear con WIA|import|Importar imágenes|rotate_left|Girar a la izquierda|rotate_right|Girar a la derecha|move_up|Subir|move_down|Bajar|duplicate|Duplicar página|delete|Eliminar|organize|Orden de páginas|reverse|Invertir orden|interleave|Intercalar anversos y reversos|alt_interleave|Intercalar reversos invertidos|export_pdf|Guardar PDF|export_images|Exportar imágenes|pages|Páginas|page|Página|no_pages|Todavía no hay páginas|preview|Vista previa del documento|enhance|Corregir páginas|preset|Preajuste|document|Documento|receipt|Recibo|photo|Foto|deskew|Enderezar automáticamente|crop_white|Recortar márgenes blancos|clean_background|Limpiar fondo|grayscale|Escala de grises|blackwhite|Blanco y negro|remove_blank|Quitar páginas en blanco|brightness|Brillo|contrast|Contraste|apply_selected|Aplicar a la selección|apply_all|Aplicar a todas|reset|Restaurar original|undo|Deshacer|ready|Listo|scanning|Esperando al escáner…|importing|Importando páginas…|processing|Procesando páginas…|saving|Escribiendo y verificando…|saved|Guardado correctamente|select_page|Selecciona una o más páginas.|device_unavailable|No hay ningún escáner WIA disponible. Puedes importar fotos o imágenes.|add_pages|Escanea o importa páginas para comenzar.|confirm_delete|¿Eliminar las páginas seleccionadas del área de trabajo? Los originales no cambiarán.|error|No se pudo completar la operación.|pdf_options|Opciones de PDF|quality|Calidad de imagen|page_size|Tamaño de página|match_image|Ajustar a cada imagen|title|Título del documento|author|Autor|save_pdf|Guardar PDF|cancel|Cancelar|estimate|Tamaño estimado|modified|Corregida|original|Original|selected_count|{0} páginas seleccionadas|blank_removed|Se quitaron {0} páginas en blanco.|wia_hint|Usa el cuadro de WIA de Windows para conservar el alimentador, el dúplex y los ajustes del dispositivo.|files_filter|Imágenes de documentos|local_only|Sin nube ni cuenta.|zoom_fit|Ajustar página|scanner_dialog|El escáner puede abrir su propia ventana de ajustes.|all_pages|Todas las páginas|current_pages|Páginas seleccionadas");
            r["fr"] = Pairs("app|WelsaTec Scan|tagline|Transformez papiers et images en documents nets et fiables.|privacy|Confidentialité par défaut : traitement local et fichiers sources jamais écrasés.|language|Langue de l’interface|scan|Numériser avec WIA|import|Importer des images|rotate_left|Pivoter à gauche|rotate_right|Pivoter à droite|move_up|Monter|move_down|Descendre|duplicate|Dupliquer la page|delete|Supprimer|organize|Ordre des pages|reverse|Inverser l’ordre|interleave|Entrelacer rectos et versos|alt_interleave|Entrelacer les versos inversés|export_pdf|Enregistrer le PDF|export_images|Exporter les images|pages|Pages|page|Page|no_pages|Aucune page|preview|Aperçu du document|enhance|Corriger les pages|preset|Préréglage|document|Document|receipt|Reçu|photo|Photo|deskew|Redresser automatiquement|crop_white|Rogner les marges blanches|clean_background|Nettoyer l’arrière-plan|grayscale|Niveaux de gris|blackwhite|Noir et blanc|remove_blank|Supprimer les pages vierges|brightness|Luminosité|contrast|Contraste|apply_selected|Appliquer à la sélection|apply_all|Appliquer à toutes|reset|Rétablir l’original|undo|Annuler|ready|Prêt|scanning|En attente du scanner…|importing|Importation des pages…|processing|Traitement des pages…|saving|Écriture et vérification…|saved|Enregistrement réussi|select_page|Sélectionnez une ou plusieurs pages.|device_unavailable|Aucun scanner WIA disponible. Vous pouvez importer des photos ou des images.|add_pages|Numérisez ou importez des pages pour commencer.|confirm_delete|Supprimer les pages sélectionnées de l’espace de travail ? Les originaux ne seront pas modifiés.|error|Impossible de terminer l’opération.|pdf_options|Options PDF|quality|Qualité d’image|page_size|Taille de page|match_image|Adapter à chaque image|title|Titre du document|author|Auteur|save_pdf|Enregistrer le PDF|cancel|Annuler|estimate|Taille estimée|modified|Corrigée|original|Original|selected_count|{0} pages sélectionnées|blank_removed|{0} pages vierges supprimées.|wia_hint|Utilise la fenêtre WIA de Windows afin de conserver le chargeur, le recto verso et les réglages du périphérique.|files_filter|Images de documents|local_only|Aucun envoi cloud ni compte requis.|zoom_fit|Ajuster la page|scanner_dialog|Le scanner peut ouvrir sa propre fenêtre de réglages.|all_pages|Toutes les pages|current_pages|Pages sélectionnées");
            r["de"] = Pairs("app|WelsaTec Scan|tagline|Papier und Bilder in saubere, verlässliche Dokumente verwandeln.|privacy|Datenschutz ab Werk: lokale Verarbeitung, Quelldateien werden nie überschrieben.|language|Oberflächensprache|scan|Mit WIA scannen|import|Bilder importieren|rotate_left|Nach links drehen|rotate_right|Nach rechts drehen|move_up|Nach oben|move_down|Nach unten|duplicate|Seite duplizieren|delete|Löschen|organize|Seitenreihenfolge|reverse|Reihenfolge umkehren|interleave|Vorder- und Rückseiten verschachteln|alt_interleave|Umgekehrte Rückseiten verschachteln|export_pdf|PDF speichern|export_images|Bilder exportieren|pages|Seiten|page|Seite|no_pages|Noch keine Seiten|preview|Dokumentvorschau|enhance|Seiten optimieren|preset|Voreinstellung|document|Dokument|receipt|Beleg|photo|Foto|deskew|Automatisch begradigen|crop_white|Weiße Ränder beschneiden|clean_background|Hintergrund bereinigen|grayscale|Graustufen|blackwhite|Schwarzweiß|remove_blank|Leere Seiten entfernen|brightness|Helligkeit|contrast|Kontrast|apply_selected|Auf Auswahl anwenden|apply_all|Auf alle Seiten anwenden|reset|Original wiederherstellen|undo|Rückgängig|ready|Bereit|scanning|Scanner wird geöffnet…|importing|Seiten werden importiert…|processing|Seiten werden verarbeitet…|saving|Ausgabe wird geschrieben und geprüft…|saved|Erfolgreich gespeichert|select_page|Wählen Sie zuerst eine oder mehrere Seiten.|device_unavailable|Kein WIA-Scanner verfügbar. Dokumentfotos und Bilder können weiterhin importiert werden.|add_pages|Scannen oder importieren Sie Seiten.|confirm_delete|Ausgewählte Seiten aus dem Arbeitsbereich löschen? Die Originale bleiben unverändert.|error|Der Vorgang konnte nicht abgeschlossen werden.|pdf_options|PDF-Optionen|quality|Bildqualität|page_size|Seitengröße|match_image|An jedes Bild anpassen|title|Dokumenttitel|author|Autor|save_pdf|PDF speichern|cancel|Abbrechen|estimate|Geschätzte Größe|modified|Optimiert|original|Original|selected_count|{0} Seiten ausgewählt|blank_removed|{0} leere Seiten entfernt.|wia_hint|Verwendet den Windows-WIA-Dialog, damit Einzug, Duplex und gerätespezifische Einstellungen verfügbar bleiben.|files_filter|Dokumentbilder|local_only|Keine Cloud und kein Konto erforderlich.|zoom_fit|Seite einpassen|scanner_dialog|Der Scanner kann ein eigenes Einstellungsfenster öffnen.|all_pages|Alle Seiten|current_pages|Ausgewählte Seiten");
            r["ja"] = Pairs("app|WelsaTec Scan|tagline|紙と画像を、鮮明で信頼できる文書に整えます。|privacy|プライバシー優先：処理はすべてこの PC 上で行い、元のファイルは上書きしません。|language|表示言語|scan|WIA でスキャン|import|画像を読み込む|rotate_left|左へ回転|rotate_right|右へ回転|move_up|上へ移動|move_down|下へ移動|duplicate|ページを複製|delete|削除|organize|ページ順|reverse|順序を反転|interleave|表面と裏面を交互に配置|alt_interleave|逆順の裏面を交互に配置|export_pdf|PDF を保存|export_images|画像を書き出す|pages|ページ|page|ページ|no_pages|ページがありません|preview|文書プレビュー|enhance|ページ補正|preset|プリセット|document|文書|receipt|レシート|photo|写真|deskew|自動傾き補正|crop_white|白い余白を切り取る|clean_background|背景をきれいにする|grayscale|グレースケール|blackwhite|白黒|remove_blank|白紙ページを削除|brightness|明るさ|contrast|コントラスト|apply_selected|選択ページに適用|apply_all|すべてのページに適用|reset|原稿に戻す|undo|元に戻す|ready|準備完了|scanning|スキャナーを待っています…|importing|ページを読み込み中…|processing|ページを処理中…|saving|出力を書き込み、検証しています…|saved|保存しました|select_page|ページを 1 つ以上選択してください。|device_unavailable|WIA スキャナーがありません。文書写真や画像は読み込めます。|add_pages|スキャンまたは画像の読み込みから開始してください。|confirm_delete|選択ページを作業領域から削除しますか？元のファイルは変更されません。|error|操作を完了できませんでした。|pdf_options|PDF オプション|quality|画質|page_size|用紙サイズ|match_image|画像ごとに合わせる|title|文書タイトル|author|作成者|save_pdf|PDF を保存|cancel|キャンセル|estimate|推定サイズ|modified|補正済み|original|原稿|selected_count|{0} ページを選択|blank_removed|白紙ページを {0} ページ削除しました。|wia_hint|Windows の WIA 画面を使うため、フィーダー、両面、機器固有設定を利用できます。|files_filter|文書画像|local_only|クラウド送信もアカウントも不要です。|zoom_fit|ページ全体|scanner_dialog|スキャナー独自の設定画面が開くことがあります。|all_pages|すべてのページ|current_pages|選択ページ");
            r["ko"] = Pairs("app|WelsaTec Scan|tagline|종이와 이미지를 선명하고 신뢰할 수 있는 문서로 만듭니다.|privacy|개인정보 우선: 모든 처리는 이 PC에서 수행되며 원본 파일을 덮어쓰지 않습니다.|language|인터페이스 언어|scan|WIA로 스캔|import|이미지 가져오기|rotate_left|왼쪽으로 회전|rotate_right|오른쪽으로 회전|move_up|위로 이동|move_down|아래로 이동|duplicate|페이지 복제|delete|삭제|organize|페이지 순서|reverse|순서 뒤집기|interleave|앞면과 뒷면 교차 배열|alt_interleave|역순 뒷면 교차 배열|export_pdf|PDF 저장|export_images|이미지 내보내기|pages|페이지|page|페이지|no_pages|페이지 없음|preview|문서 미리 보기|enhance|페이지 보정|preset|사전 설정|document|문서|receipt|영수증|photo|사진|deskew|자동 기울기 보정|crop_white|흰 여백 자르기|clean_background|배경 정리|grayscale|회색조|blackwhite|흑백|remove_blank|빈 페이지 제거|brightness|밝기|contrast|대비|apply_selected|선택 항목에 적용|apply_all|모든 페이지에 적용|reset|원본으로 복원|undo|실행 취소|ready|준비|scanning|스캐너 대기 중…|importing|페이지 가져오는 중…|processing|페이지 처리 중…|saving|출력을 쓰고 확인하는 중…|saved|저장 완료|select_page|페이지를 하나 이상 선택하세요.|device_unavailable|사용 가능한 WIA 스캐너가 없습니다. 문서 사진이나 이미지는 가져올 수 있습니다.|add_pages|스캔하거나 페이지를 가져와 시작하세요.|confirm_delete|선택한 페이지를 작업 영역에서 삭제할까요? 원본 파일은 변경되지 않습니다.|error|작업을 완료할 수 없습니다.|pdf_options|PDF 옵션|quality|이미지 품질|page_size|페이지 크기|match_image|각 이미지에 맞춤|title|문서 제목|author|작성자|save_pdf|PDF 저장|cancel|취소|estimate|예상 크기|modified|보정됨|original|원본|selected_count|{0}페이지 선택됨|blank_removed|빈 페이지 {0}개를 제거했습니다.|wia_hint|Windows WIA 창을 사용하므로 급지대, 양면 및 장치별 설정을 사용할 수 있습니다.|files_filter|문서 이미지|local_only|클라우드 업로드나 계정이 필요 없습니다.|zoom_fit|페이지 맞춤|scanner_dialog|스캐너 자체 설정 창이 열릴 수 있습니다.|all_pages|모든 페이지|current_pages|선택한 페이지");
            r["pt-BR"] = Pairs("app|WelsaTec Scan|tagline|Transforme papel e imagens em documentos nítidos e confiáveis.|privacy|Privacidade por padrão: tudo é processado neste computador e os originais nunca são sobrescritos.|language|Idioma da interface|scan|Digitalizar com WIA|import|Importar imagens|rotate_left|Girar à esquerda|rotate_right|Girar à direita|move_up|Mover para cima|move_down|Mover para baixo|duplicate|Duplicar página|delete|Excluir|organize|Ordem das páginas|reverse|Inverter ordem|interleave|Intercalar frentes e versos|alt_interleave|Intercalar versos invertidos|export_pdf|Salvar PDF|export_images|Exportar imagens|pages|Páginas|page|Página|no_pages|Ainda não há páginas|preview|Visualização do documento|enhance|Corrigir páginas|preset|Predefinição|document|Documento|receipt|Recibo|photo|Foto|deskew|Endireitar automaticamente|crop_white|Cortar margens brancas|clean_background|Limpar fundo|grayscale|Tons de cinza|blackwhite|Preto e branco|remove_blank|Remover páginas em branco|brightness|Brilho|contrast|Contraste|apply_selected|Aplicar à seleção|apply_all|Aplicar a todas|reset|Restaurar original|undo|Desfazer|ready|Pronto|scanning|Aguardando o scanner…|importing|Importando páginas…|processing|Processando páginas…|saving|Gravando e verificando…|saved|Salvo com sucesso|select_page|Selecione uma ou mais páginas.|device_unavailable|Nenhum scanner WIA disponível. Você ainda pode importar fotos ou imagens.|add_pages|Digitalize ou importe páginas para começar.|confirm_delete|Excluir as páginas selecionadas da área de trabalho? Os originais não serão alterados.|error|Não foi possível concluir a operação.|pdf_options|Opções de PDF|quality|Qualidade da imagem|page_size|Tamanho da página|match_image|Ajustar a cada imagem|title|Título do documento|author|Autor|save_pdf|Salvar PDF|cancel|Cancelar|estimate|Tamanho estimado|modified|Corrigida|original|Original|selected_count|{0} páginas selecionadas|blank_removed|{0} páginas em branco removidas.|wia_hint|Usa a janela WIA do Windows para manter alimentador, frente e verso e configurações do dispositivo.|files_filter|Imagens de documentos|local_only|Sem nuvem ou conta.|zoom_fit|Ajustar página|scanner_dialog|O scanner pode abrir sua própria janela de configurações.|all_pages|Todas as páginas|current_pages|Páginas selecionadas");
            r["ru"] = Pairs("app|WelsaTec Scan|tagline|Превращайте бумагу и изображения в чёткие, надёжные документы.|privacy|Конфиденциальность по умолчанию: обработка выполняется на компьютере, исходные файлы не перезаписываются.|language|Язык интерфейса|scan|Сканировать через WIA|import|Импорт изображений|rotate_left|Повернуть влево|rotate_right|Повернуть вправо|move_up|Переместить вверх|move_down|Переместить вниз|duplicate|Дублировать страницу|delete|Удалить|organize|Порядок страниц|reverse|Обратный порядок|interleave|Чередовать лицевые и оборотные|alt_interleave|Чередовать оборотные в обратном порядке|export_pdf|Сохранить PDF|export_images|Экспорт изображений|pages|Страницы|page|Страница|no_pages|Страниц пока нет|preview|Предпросмотр документа|enhance|Обработка страниц|preset|Предустановка|document|Документ|receipt|Квитанция|photo|Фотография|deskew|Автоматически выровнять|crop_white|Обрезать белые поля|clean_background|Очистить фон|grayscale|Оттенки серого|blackwhite|Чёрно-белое|remove_blank|Удалить пустые страницы|brightness|Яркость|contrast|Контрастность|apply_selected|Применить к выбранным|apply_all|Применить ко всем|reset|Вернуть оригинал|undo|Отменить|ready|Готово|scanning|Ожидание сканера…|importing|Импорт страниц…|processing|Обработка страниц…|saving|Запись и проверка…|saved|Успешно сохранено|select_page|Сначала выберите одну или несколько страниц.|device_unavailable|Нет доступного WIA-сканера. Можно импортировать фотографии или изображения.|add_pages|Отсканируйте или импортируйте страницы.|confirm_delete|Удалить выбранные страницы из рабочей области? Исходные файлы не изменятся.|error|Не удалось завершить операцию.|pdf_options|Параметры PDF|quality|Качество изображения|page_size|Размер страницы|match_image|По размеру изображения|title|Название документа|author|Автор|save_pdf|Сохранить PDF|cancel|Отмена|estimate|Примерный размер|modified|Обработана|original|Оригинал|selected_count|Выбрано страниц: {0}|blank_removed|Удалено пустых страниц: {0}.|wia_hint|Используется окно Windows WIA, поэтому доступны податчик, двусторонний режим и параметры устройства.|files_filter|Изображения документов|local_only|Без облака и учётной записи.|zoom_fit|Вместить страницу|scanner_dialog|Сканер может открыть собственное окно настроек.|all_pages|Все страницы|current_pages|Выбранные страницы");
            // Adds open_project, save_project, recover_prompt and project_saved through named
            // parameters, one call per language, so order mistakes show up as wrong text rather
            // than shifted keys.
            Project(r["en"],"Open project","Save project","A recovered workspace is available. Restore it?","Project saved");
            Project(r["zh-CN"],"打开项目","保存项目","发现自动恢复的工作区，是否恢复？","项目已保存");
            Project(r["zh-TW"],"開啟專案","儲存專案","發現自動復原的工區，是否復原？","專案已儲存");
            Project(r["es"],"Abrir proyecto","Guardar proyecto","Hay un espacio de trabajo recuperado automáticamente. ¿Restaurarlo?","Proyecto guardado");
            Project(r["fr"],"Ouvrir le projet","Enregistrer le projet","Un espace de travail récupéré automatiquement est disponible. Le restaurer ?","Projet enregistré");
            Project(r["de"],"Projekt öffnen","Projekt speichern","Ein automatisch wiederhergestellter Arbeitsbereich ist verfügbar. Wiederherstellen?","Projekt gespeichert");
            Project(r["ja"],"プロジェクトを開く","プロジェクトを保存","自動復元された作業内容があります。復元しますか？","プロジェクトを保存しました");
            Project(r["ko"],"프로젝트 열기","프로젝트 저장","자동 복구된 작업 공간이 있습니다. 복원할까요?","프로젝트가 저장됨");
            Project(r["pt-BR"],"Abrir projeto","Salvar projeto","Há uma área de trabalho recuperada automaticamente. Restaurar?","Projeto salvo");
            Project(r["ru"],"Открыть проект","Сохранить проект","Доступна автоматически восстановленная рабочая область. Восстановить?","Проект сохранён");
            // Adds manual_crop, drag_crop and apply_crop to each language's table.
            Crop(r["en"],"Manual crop","Drag across the page to select the area to keep.","Apply crop");
            Crop(r["zh-CN"],"手动裁剪","在页面上拖动，选择要保留的区域。","应用裁剪");
            Crop(r["zh-TW"],"手動裁切","在頁面上拖曳，選取要保留的區域。","套用裁切");
            Crop(r["es"],"Recorte manual","Arrastra sobre la página para seleccionar el área que deseas conservar.","Aplicar recorte");
            Crop(r["fr"],"Recadrage manuel","Faites glisser sur la page pour sélectionner la zone à conserver.","Appliquer le recadrage");
            Crop(r["de"],"Manuell zuschneiden","Ziehen Sie über die Seite, um den beizubehaltenden Bereich auszuwählen.","Zuschnitt anwenden");
            Crop(r["ja"],"手動トリミング","ページ上をドラッグして残す範囲を選択します。","トリミングを適用");
            Crop(r["ko"],"수동 자르기","페이지에서 드래그하여 유지할 영역을 선택하세요.","자르기 적용");
            Crop(r["pt-BR"],"Recorte manual","Arraste sobre a página para selecionar a área que deseja manter.","Aplicar recorte");
            Crop(r["ru"],"Ручная обрезка","Перетащите указатель по странице, чтобы выбрать сохраняемую область.","Применить обрезку");
            // Extra takes twenty '|'-separated values in the fixed order of the key array inside
            // Extra. Inserting or dropping one value in any language gives every later label in
            // that language the wrong text. The pdfa_no_password text is a full sentence and must
            // stay free of '|'.
            Extra(r["en"],"Redo|Remove punch holes|Remove dark borders|Remove halftone pattern|Save profile|Load profile|Subject|Keywords|Searchable PDF|OCR language|Password|Annotation|Annotation type|PDF/A cannot use a password. Choose PDF/A or encryption.|Rename profile|Owner password|Allow printing|Allow copying|Allow editing|Allow annotations");
            Extra(r["zh-CN"],"重做|去除打孔|去除扫描黑边|去除网纹|保存配置|载入配置|主题|关键词|可搜索 PDF|OCR 识别语言|密码|批注|批注类型|PDF/A 不能使用密码，请在 PDF/A 与加密之间选择。|重命名配置|所有者密码|允许打印|允许复制|允许编辑|允许批注");
            Extra(r["zh-TW"],"重做|移除打孔|移除掃描黑邊|移除網紋|儲存設定檔|載入設定檔|主旨|關鍵字|可搜尋 PDF|OCR 辨識語言|密碼|註解|註解類型|PDF/A 不能使用密碼，請在 PDF/A 與加密之間選擇。|重新命名設定檔|擁有者密碼|允許列印|允許複製|允許編輯|允許註解");
            Extra(r["es"],"Rehacer|Quitar perforaciones|Quitar bordes oscuros|Eliminar trama|Guardar perfil|Cargar perfil|Asunto|Palabras clave|PDF con búsqueda|Idioma de OCR|Contraseña|Anotación|Tipo de anotación|PDF/A no admite contraseña. Elige PDF/A o cifrado.|Renombrar perfil|Contraseña del propietario|Permitir impresión|Permitir copia|Permitir edición|Permitir anotaciones");
            Extra(r["fr"],"Rétablir|Supprimer les perforations|Supprimer les bords noirs|Supprimer la trame|Enregistrer le profil|Charger le profil|Objet|Mots-clés|PDF indexable|Langue OCR|Mot de passe|Annotation|Type d’annotation|PDF/A ne peut pas utiliser de mot de passe. Choisissez PDF/A ou le chiffrement.|Renommer le profil|Mot de passe propriétaire|Autoriser l’impression|Autoriser la copie|Autoriser la modification|Autoriser les annotations");
            Extra(r["de"],"Wiederholen|Lochungen entfernen|Dunkle Ränder entfernen|Raster entfernen|Profil speichern|Profil laden|Betreff|Schlüsselwörter|Durchsuchbares PDF|OCR-Sprache|Kennwort|Anmerkung|Anmerkungstyp|PDF/A kann kein Kennwort verwenden. Wählen Sie PDF/A oder Verschlüsselung.|Profil umbenennen|Eigentümerkennwort|Drucken erlauben|Kopieren erlauben|Bearbeiten erlauben|Anmerkungen erlauben");
            Extra(r["ja"],"やり直す|パンチ穴を除去|黒い縁を除去|網点を除去|プロファイルを保存|プロファイルを読み込む|件名|キーワード|検索可能な PDF|OCR 言語|パスワード|注釈|注釈の種類|PDF/A とパスワードは併用できません。PDF/A または暗号化を選択してください。|プロファイル名を変更|所有者パスワード|印刷を許可|コピーを許可|編集を許可|注釈を許可");
            Extra(r["ko"],"다시 실행|펀치 구멍 제거|검은 테두리 제거|망점 제거|프로필 저장|프로필 불러오기|주제|키워드|검색 가능한 PDF|OCR 언어|암호|주석|주석 유형|PDF/A에는 암호를 사용할 수 없습니다. PDF/A 또는 암호화를 선택하세요.|프로필 이름 바꾸기|소유자 암호|인쇄 허용|복사 허용|편집 허용|주석 허용");
            Extra(r["pt-BR"],"Refazer|Remover furos|Remover bordas escuras|Remover retícula|Salvar perfil|Carregar perfil|Assunto|Palavras-chave|PDF pesquisável|Idioma do OCR|Senha|Anotação|Tipo de anotação|PDF/A não pode usar senha. Escolha PDF/A ou criptografia.|Renomear perfil|Senha do proprietário|Permitir impressão|Permitir cópia|Permitir edição|Permitir anotações");
            Extra(r["ru"],"Повторить|Удалить отверстия|Удалить тёмные края|Убрать растр|Сохранить профиль|Загрузить профиль|Тема|Ключевые слова|PDF с поиском|Язык OCR|Пароль|Аннотация|Тип аннотации|PDF/A нельзя защитить паролем. Выберите PDF/A или шифрование.|Переименовать профиль|Пароль владельца|Разрешить печать|Разрешить копирование|Разрешить редактирование|Разрешить аннотации");
            // Seven values per language, in the order scan_setup, scanner_device, scan_source,
            // resolution, color_mode, duplex, refresh.
            Device(r["en"],"Scan setup|Scanner|Source|Resolution|Color mode|Duplex|Refresh devices");
            Device(r["zh-CN"],"扫描设置|扫描仪|来源|分辨率|颜色模式|双面扫描|刷新设备");
            Device(r["zh-TW"],"掃描設定|掃描器|來源|解析度|色彩模式|雙面掃描|重新整理裝置");
            Device(r["es"],"Configuración de escaneo|Escáner|Origen|Resolución|Modo de color|Dúplex|Actualizar dispositivos");
            Device(r["fr"],"Configuration de numérisation|Scanner|Source|Résolution|Mode couleur|Recto verso|Actualiser les périphériques");
            Device(r["de"],"Scaneinrichtung|Scanner|Quelle|Auflösung|Farbmodus|Duplex|Geräte aktualisieren");
            Device(r["ja"],"スキャン設定|スキャナー|給紙元|解像度|カラーモード|両面|デバイスを更新");
            Device(r["ko"],"스캔 설정|스캐너|원본|해상도|색상 모드|양면|장치 새로 고침");
            Device(r["pt-BR"],"Configuração de digitalização|Scanner|Origem|Resolução|Modo de cor|Frente e verso|Atualizar dispositivos");
            Device(r["ru"],"Параметры сканирования|Сканер|Источник|Разрешение|Цветовой режим|Двустороннее|Обновить устройства");
            // Six values per language, mapped in order to profile_name, acquisition, archive,
            // security, maximum_pages and default_output.
            ProfileLabels(r["en"],"Profile name|Acquisition|OCR and archive|Security|Maximum pages|Default output");
            ProfileLabels(r["zh-CN"],"配置名称|扫描采集|OCR 与归档|安全|最大页数|默认输出");
            ProfileLabels(r["zh-TW"],"設定檔名稱|掃描擷取|OCR 與封存|安全性|最大頁數|預設輸出");
            ProfileLabels(r["es"],"Nombre del perfil|Adquisición|OCR y archivo|Seguridad|Máximo de páginas|Salida predeterminada");
            ProfileLabels(r["fr"],"Nom du profil|Acquisition|OCR et archivage|Sécurité|Nombre maximal de pages|Sortie par défaut");
            ProfileLabels(r["de"],"Profilname|Erfassung|OCR und Archiv|Sicherheit|Maximale Seitenzahl|Standardausgabe");
            ProfileLabels(r["ja"],"プロファイル名|取り込み|OCR とアーカイブ|セキュリティ|最大ページ数|既定の出力");
            ProfileLabels(r["ko"],"프로필 이름|스캔 입력|OCR 및 보관|보안|최대 페이지 수|기본 출력");
            ProfileLabels(r["pt-BR"],"Nome do perfil|Aquisição|OCR e arquivo|Segurança|Máximo de páginas|Saída padrão");
            ProfileLabels(r["ru"],"Имя профиля|Получение|OCR и архив|Безопасность|Максимум страниц|Вывод по умолчанию");
            // Each of the ten tables now holds its Pairs keys plus forty keys from the helpers:
            // four project, three crop, twenty extra, seven device and six profile keys.
            return r;
        }
        /// <summary>
        /// Writes four fixed keys into the given language table, replacing any values already
        /// there.
        /// </summary>
        private static void Project(Dictionary<string,string> d, string open, string save, string recover, string saved) {
            d["open_project"]=open; d["save_project"]=save; d["recover_prompt"]=recover; d["project_saved"]=saved;
        }
        /// <summary>
        /// Writes the three manual-crop keys into the given language table, replacing existing
        /// values.
        /// </summary>
        private static void Crop(Dictionary<string,string> d, string manual, string hint, string apply) {
            d["manual_crop"]=manual; d["drag_crop"]=hint; d["apply_crop"]=apply;
        }
        /// <summary>
        /// Splits the values on '|' and assigns the pieces to the keys by position. If there are
        /// fewer pieces than keys, an IndexOutOfRangeException is thrown partway through, and the
        /// earlier keys stay assigned. Extra pieces beyond the key count are ignored.
        /// </summary>
        private static void Extra(Dictionary<string,string> d, string values) {
            string[] v=values.Split('|');
            // The order of this array is what every caller's value string must follow. Reordering
            // it changes which translated label each key receives, in all ten languages at once.
            string[] keys={"redo","remove_punch_holes","remove_borders","descreen","save_profile","load_profile","subject","keywords","searchable_pdf","ocr_language","password","annotation","annotation_mode","pdfa_no_password","rename_profile","owner_password","allow_printing","allow_copying","allow_modifying","allow_annotations"};
            // With the English string, v[0] "Redo" goes to redo, and v[13], the PDF/A sentence,
            // goes to pdfa_no_password.
            for(int i=0;i<keys.Length;i++) d[keys[i]]=v[i];
        }
        /// <summary>
        /// Uses the same positional split and assignment as Extra, for the seven scan-device
        /// labels. The same rules about too few or too many pieces apply.
        /// </summary>
        private static void Device(Dictionary<string,string> d, string values) {
            string[] v=values.Split('|');
            string[] keys={"scan_setup","scanner_device","scan_source","resolution","color_mode","duplex","refresh"};
            // With the English string, v[1] "Scanner" becomes scanner_device and v[6] "Refresh
            // devices" becomes refresh.
            for(int i=0;i<keys.Length;i++) d[keys[i]]=v[i];
        }
        /// <summary>
        /// Uses the same positional split and assignment for the six profile-settings labels.
        /// </summary>
        private static void ProfileLabels(Dictionary<string,string> d, string values) {
            string[] v=values.Split('|');
            string[] keys={"profile_name","acquisition","archive","security","maximum_pages","default_output"};
            // With the English string, v[0] "Profile name" goes to profile_name and v[4] "Maximum
            // pages" goes to maximum_pages.
            for(int i=0;i<keys.Length;i++) d[keys[i]]=v[i];
        }
        /// <summary>
        /// Turns an alternating key|value string into a new case-insensitive dictionary for one
        /// language.
        /// </summary>
        private static Dictionary<string,string> Pairs(string pairs) {
            string[] v=pairs.Split('|');
            // The ordinal ignore-case comparer lets T find "Save_PDF" under save_pdf. The helpers
            // add their keys into this same dictionary later, so they share this comparer.
            var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // The i+1 bound drops a trailing unpaired key instead of reading past the array, and a
            // repeated key keeps its last value. For example, "a|1|b|2|c" splits into five parts
            // and gives a→1 and b→2, with c ignored.
            for(int i=0;i+1<v.Length;i+=2) d[v[i]]=v[i+1]; return d;
        }
    }
}
