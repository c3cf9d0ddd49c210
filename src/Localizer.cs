/*
 * Turns a language name and a message key into the user-facing text for that key. The language is
 * picked by its own native name: English, Français, Español, Русский, Srpski, 中文, 日本語 or Tiếng
 * Việt. All text lives inline in the single static method L. A null or blank language is treated
 * as English. After that, one if-guarded switch per language returns the matching literal. When
 * the language name or the key is not recognised, the key string itself comes back unchanged. No
 * other language is tried as a fallback, and nothing is cached or stored, so every result depends
 * only on the two arguments.
 */
using System;

namespace MileTo
{
    /// <summary>
    /// Static class with no fields. It cannot be instantiated and keeps no state between calls, so
    /// L gives the same result for the same pair of arguments no matter how often or in what order
    /// it is called.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Returns the text for key in language lang. Both arguments are matched with C# string
        /// equality, which is ordinal and case-sensitive, so "english" or "ENGLISH" is not the
        /// English block. Traces: L(null, "scan") makes lang "English" and returns "SCAN LAN";
        /// L("Español", "cancel") fails the English and Français tests, matches Español and returns
        /// "CANCELAR"; L("Deutsch", "save") matches no block and returns "save". Callers cannot
        /// tell a missing translation from a real one whose text equals the key.
        /// </summary>
        public static string L(string lang, string key) {
            // This is the only normalisation applied to lang. Null, an empty string, or a string
            // of only spaces or tabs becomes "English". Surrounding spaces are not trimmed from a
            // real name, so " English " is neither blank nor equal to "English" and falls through
            // to the raw key at the end.
            if (string.IsNullOrWhiteSpace(lang)) lang = "English";
            // The switch is the whole body of the if, so it runs only for an exact "English". It
            // has no default branch. A key missing here leaves the switch, and the later language
            // tests all fail because their literals differ from "English". The method then returns
            // the key itself. English is never used as a fallback for keys missing from another
            // language.
            if (lang == "English") switch (key) {
                // Values are returned exactly as written, including their letter case. The
                // all-caps captions in this block are stored in capitals, and L never changes
                // case. A caption that should look different must be edited in each language block
                // separately.
                case "language": return "LANGUAGE";
                case "target": return "TARGET TV / DEVICE";
                // "scan" and "scanning" are separate keys with separate text. The trailing "..."
                // is three plain ASCII periods that belong to the value, not an ellipsis character
                // or something added by L.
                case "scan": return "SCAN LAN";
                case "scanning": return "SCANNING...";
                case "save": return "SAVE TARGET";
                case "copy": return "COPY DNS";
                // The text ends with a colon and carries no placeholder. L takes no value to
                // insert, so any address shown next to it is not part of this string. The same
                // holds for every other key whose text ends in a colon.
                case "dns_should": return "TV DNS should be:";
                // Sentence-case values such as this one are stored that way. Changing a caption
                // from capitals to sentence case, or back, means editing the literal in every
                // language block, because L applies no formatting of its own.
                case "auto": return "Start Active Scan automatically with Guardian";
                // "on", "off", "status_on", "status_off", "status_engine_off" and "on_active" are
                // six distinct keys. Even where two of them read alike in some language, each must
                // be looked up by its own name, and editing one leaves the others untouched.
                case "on": return "TURN ON GUARDIAN";
                case "off": return "GUARDIAN OFF";
                case "start_scan": return "START ACTIVE SCAN";
                case "stop_scan": return "STOP ACTIVE SCAN";
                case "ad_now": return "AD JUST APPEARED";
                case "view": return "VIEW LOG";
                case "clear": return "CLEAR";
                case "block": return "BLOCK SELECTED";
                case "allow": return "ALLOW SELECTED";
                case "clean": return "CLEAN OLD TEST ENGINES";
                case "status_on": return "GUARDIAN IS ON";
                case "status_off": return "GUARDIAN IS OFF";
                case "status_engine_off": return "GUARDIAN ENGINE OFF";
                // The key letters and Ctrl combinations are plain text in each language block.
                // Nothing in L ties them to any keyboard handling. If the bindings they describe
                // change, the text has to be edited by hand in all eight language blocks.
                case "shortcut": return "B or Delete = BLOCK | A = ALLOW | Ctrl+S = START ACTIVE SCAN | Ctrl+C = CLEAN";
                // As with the other colon-terminated prefixes, the copied value is not part of the
                // returned string. L performs no concatenation or formatting, so whatever follows
                // the colon must be appended outside this method.
                case "copied": return "Copied TV DNS:";
                // Message text only. L does not parse or check any address; it just returns the
                // sentence. Any IPv4 validation that leads to this message happens outside this
                // method.
                case "invalid_ip": return "Enter a valid IPv4 address for the TV.";
                // Starts with a lower-case letter and has no subject, so it reads as the second
                // half of a sentence whose start is not in this text. Every language block keeps
                // that shape. For IPv4, the network and broadcast addresses are the ones whose
                // host bits are all zeros or all ones; in a /24 such as 192.168.1.x, those are .0
                // and .255.
                case "broadcast": return "looks like a network/broadcast address.";
                // Another colon-terminated prefix with no value inside. Changing the wording is
                // safe as long as the colon stays where any appended text is expected to follow.
                case "target_saved": return "Target saved:";
                case "tv_dns": return "On the TV set DNS manually to:";
                case "scan_failed": return "Scan failed. Type the TV IP manually.";
                // ARP resolves IPv4 addresses to hardware addresses on the local link. The text
                // uses a spaced ASCII hyphen, not a dash character, and so do the matching values
                // in the other language blocks.
                case "no_arp": return "No ARP devices found - type TV IP manually";
                // Port 53 is the standard DNS port for both UDP and TCP. Here the number is fixed
                // text inside the message and is not read from any setting.
                case "port53": return "Guardian could not take DNS port 53.";
                case "other_engine": return "Another DNS test engine may still be running.";
                case "click_clean": return "Click CLEAN OLD TEST ENGINES and try again.";
                // pktmon is the packet monitor command-line tool built into Windows. The message
                // only names it; L does not check rights or run any tool before returning the
                // text.
                case "active_scan_error": return "Active Scan needs Administrator rights and Windows pktmon.";
                // Each "\r\n" is a Windows carriage-return and line-feed pair. Two of them in a
                // row leave one empty line between the two paragraphs when the text is displayed.
                // The "30" is a literal digit in the text; L substitutes nothing, so the wording
                // stays 30 seconds in every language whatever time window is actually used.
                case "no_candidates": return "No non-content DNS candidates were seen in the last 30 seconds.\r\n\r\nIf the ad was inserted through an already-open googlevideo stream, DNS may not expose a separate ad domain.";
                case "selected": return "Selected:";
                // A question rather than a statement. The question mark is part of the literal,
                // and each language block writes it with its own punctuation: a space before it in
                // French, inverted marks in Spanish, full-width marks in Chinese and Japanese.
                case "block_exact": return "Block this exact domain?";
                case "added_block": return "Added to custom block list:";
                case "new_dns_block": return "New DNS requests for this domain will be blocked while Guardian is ON.";
                // Returned as-is for any caller. L has no way to know how many rows are selected,
                // so singular and plural forms are not chosen here; the one sentence covers both
                // cases.
                case "select_row": return "Select one or more domain rows first.";
                case "custom_block": return "Custom BLOCK added:";
                case "custom_allow": return "Custom ALLOW added:";
                // Colon-terminated like the other result prefixes, so a count or list is expected
                // to follow from elsewhere. The script names in the companion key "old_detail" are
                // plain text; nothing in L finds or stops processes.
                case "old_stopped": return "Old Guardian/ADTRIGGER PowerShell test engines stopped:";
                case "old_detail": return "Only processes whose command line contained TVFilter.ps1 or DnsEngine.ps1 were targeted.";
                // The title repeats the fixed 30-second wording and joins its two parts with a
                // spaced ASCII hyphen. Both are literal and have to be kept consistent by hand
                // with "candidate_info" and "no_candidates".
                case "candidate_title": return "AD JUST APPEARED - last 30 seconds";
                case "candidate_info": return "Domains seen in the previous 30 seconds. High-confidence ad domains are listed first.";
                case "use_domain": return "USE SELECTED DOMAIN";
                case "cancel": return "CANCEL";
                // "multi_block_result", "multi_allow_result" and "skipped" all end in a colon with
                // nothing after it, so each is a prefix for text supplied outside this method.
                case "multi_block_result": return "Blocked domains:";
                case "multi_allow_result": return "Allowed domains:";
                case "skipped": return "Skipped/protected:";
                // Several case labels on one physical line behave exactly like labels on separate
                // lines; layout and case order do not affect matching. C# rejects a duplicate case
                // label within one switch at compile time, so each key can appear only once per
                // language block, even across these packed lines. "block_all" and
                // "confirm_all_title" return identical text but are separate keys, so either can
                // be reworded without affecting the other.
                case "select_all": return "SELECT ALL"; case "block_all": return "BLOCK ALL DISPLAYED"; case "confirm_all_title": return "BLOCK ALL DISPLAYED"; case "confirm_all": return "Block every displayed unique domain except protected content domains? This may break apps or services if unrelated domains are displayed."; case "blocked_all": return "Displayed domains blocked:"; case "protected_skipped": return "Protected content domains skipped:"; case "undo": return "UNDO LAST BLOCK"; case "mobile": return "MOBILE / PHONE"; case "instructions_title": return "INSTRUCTIONS"; case "instruction_1": return "1. Click SCAN LAN and select your TV / device."; case "instruction_2": return "2. Click SAVE TARGET, then set that device's DNS to the bold address shown above."; case "instruction_3": return "3. Choose TV ONLY or WHOLE HOME."; case "startup_windows": return "Start MileTo with Windows"; case "ad_rescue": return "AUTO AD RESCUE + RECOVER"; case "save_config": return "SAVE MY CONFIG"; case "load_config": return "LOAD MY CONFIG"; case "config_saved": return "Configuration backup saved."; case "config_loaded": return "Saved configuration restored."; case "config_missing": return "No saved configuration backup was found."; case "config_invalid": return "The saved configuration backup could not be verified."; case "dns_title": return "TV DNS / DESTINATION DEVICE"; case "dns_should_short": return "should be:"; case "on_active": return "GUARDIAN ON"; case "instruction_4": return "4. Click TURN ON GUARDIAN.";
                // The contact keys follow the same rule as the rest: a key left out of a language
                // block returns the raw key, never the English text. In this block "contact"
                // returns "Contact", and the French block returns the same word.
                case "contact": return "Contact"; case "contact_title": return "CONTACT MILETO"; case "contact_email": return "Your verified email"; case "contact_send_code": return "SEND CODE"; case "contact_code": return "Verification code"; case "contact_verify": return "VERIFY"; case "contact_message": return "Message"; case "contact_send": return "SEND"; case "contact_verified": return "Email verified. You can now send a message."; case "contact_code_sent": return "Verification code sent. Check your inbox."; case "contact_not_configured": return "Contact verification is not configured yet."; case "contact_invalid_email": return "Enter a valid email address."; case "contact_enter_code": return "Enter the verification code."; case "contact_enter_message": return "Write a message first."; case "contact_sent": return "Message sent. Thank you."; case "contact_error": return "Contact service error. Please try again.";
            }
            // The literal "Français" contains a precomposed ç. Ordinal comparison means "Francais"
            // without the cedilla, a decomposed c plus combining cedilla, or different
            // capitalisation matches nothing, and every lookup returns the raw key. The French
            // values keep a space before colons and question marks as part of the stored text.
            if (lang == "Français") switch (key) {
                case "language": return "LANGUE";
                case "target": return "TV / APPAREIL CIBLE";
                case "scan": return "ANALYSER LE RÉSEAU";
                case "scanning": return "ANALYSE...";
                case "save": return "ENREGISTRER CIBLE";
                case "copy": return "COPIER DNS";
                case "dns_should": return "DNS du téléviseur :";
                // Apostrophes are literal characters of each value and are returned unchanged. L
                // does no substitution, so the exact apostrophe character written in a literal is
                // the one the caller receives.
                case "auto": return "Démarrer l’analyse active automatiquement avec Guardian";
                case "on": return "ACTIVER GUARDIAN";
                case "off": return "DÉSACTIVER GUARDIAN";
                case "start_scan": return "DÉMARRER ANALYSE";
                case "stop_scan": return "ARRÊTER ANALYSE";
                case "ad_now": return "UNE PUB VIENT D’APPARAÎTRE";
                case "view": return "VOIR JOURNAL";
                case "clear": return "EFFACER";
                case "block": return "BLOQUER SÉLECTION";
                case "allow": return "AUTORISER SÉLECTION";
                case "clean": return "NETTOYER ANCIENS TESTS";
                case "status_on": return "GUARDIAN EST ACTIVÉ";
                case "status_off": return "GUARDIAN EST DÉSACTIVÉ";
                case "status_engine_off": return "MOTEUR GUARDIAN ARRÊTÉ";
                // "Suppr" is the French keyboard label for the Delete key, while the Ctrl
                // combinations stay as written. The whole line is display text only, like the
                // English shortcut string.
                case "shortcut": return "B ou Suppr = BLOQUER | A = AUTORISER | Ctrl+S = DÉMARRER ANALYSE | Ctrl+C = NETTOYER";
                case "copied": return "DNS du téléviseur copié :";
                case "invalid_ip": return "Entrez une adresse IPv4 valide pour le téléviseur.";
                case "broadcast": return "semble être une adresse réseau/diffusion.";
                case "target_saved": return "Cible enregistrée :";
                case "tv_dns": return "Sur le téléviseur, définissez manuellement le DNS sur :";
                case "scan_failed": return "Échec de l’analyse. Entrez manuellement l’IP du téléviseur.";
                case "no_arp": return "Aucun appareil ARP trouvé - entrez l’IP du téléviseur manuellement";
                case "port53": return "Guardian ne peut pas utiliser le port DNS 53.";
                case "other_engine": return "Un autre moteur DNS de test est peut-être encore actif.";
                case "click_clean": return "Cliquez sur NETTOYER ANCIENS TESTS puis réessayez.";
                case "active_scan_error": return "L’analyse active nécessite les droits Administrateur et Windows pktmon.";
                // Same two-paragraph layout as the English version: a double CRLF separates the
                // paragraphs, and "30" is literal text.
                case "no_candidates": return "Aucun candidat DNS hors contenu n’a été détecté au cours des 30 dernières secondes.\r\n\r\nSi la publicité a été insérée dans un flux googlevideo déjà ouvert, le DNS peut ne pas exposer un domaine publicitaire séparé.";
                case "selected": return "Sélectionné :";
                case "block_exact": return "Bloquer exactement ce domaine ?";
                case "added_block": return "Ajouté à la liste de blocage personnalisée :";
                case "new_dns_block": return "Les nouvelles requêtes DNS pour ce domaine seront bloquées lorsque Guardian est activé.";
                case "select_row": return "Sélectionnez d’abord une ou plusieurs lignes de domaine.";
                case "custom_block": return "BLOCAGE personnalisé ajouté :";
                case "custom_allow": return "AUTORISATION personnalisée ajoutée :";
                case "old_stopped": return "Anciens moteurs de test Guardian/ADTRIGGER PowerShell arrêtés :";
                case "old_detail": return "Seuls les processus contenant TVFilter.ps1 ou DnsEngine.ps1 dans leur ligne de commande ont été ciblés.";
                case "candidate_title": return "UNE PUB VIENT D’APPARAÎTRE - 30 dernières secondes";
                case "candidate_info": return "Domaines vus pendant les 30 dernières secondes. Les domaines publicitaires à forte probabilité sont affichés en premier.";
                case "use_domain": return "UTILISER LE DOMAINE SÉLECTIONNÉ";
                case "cancel": return "ANNULER";
                case "multi_block_result": return "Domaines bloqués :";
                case "multi_allow_result": return "Domaines autorisés :";
                case "skipped": return "Ignorés/protégés :";
                // A packed line with the same key set as the English line above it. Here too
                // "block_all" and "confirm_all_title" return the same text, and
                // "instructions_title" returns "INSTRUCTIONS", identical to English. Because the
                // keys are separate, any of them can be changed alone.
                case "select_all": return "TOUT SÉLECTIONNER"; case "block_all": return "BLOQUER TOUT AFFICHÉ"; case "confirm_all_title": return "BLOQUER TOUT AFFICHÉ"; case "confirm_all": return "Bloquer tous les domaines uniques affichés, sauf les domaines de contenu protégés ? Cela peut perturber des applications ou services si des domaines sans rapport sont affichés."; case "blocked_all": return "Domaines affichés bloqués :"; case "protected_skipped": return "Domaines de contenu protégés ignorés :"; case "undo": return "ANNULER DERNIER BLOCAGE"; case "mobile": return "MOBILE / TÉLÉPHONE"; case "instructions_title": return "INSTRUCTIONS"; case "instruction_1": return "1. Cliquez sur ANALYSER LE RÉSEAU et sélectionnez votre TV / appareil."; case "instruction_2": return "2. Cliquez sur ENREGISTRER CIBLE, puis réglez le DNS de l'appareil sur l'adresse en gras ci-dessus."; case "instruction_3": return "3. Choisissez TV UNIQUEMENT ou TOUTE LA MAISON."; case "startup_windows": return "Démarrer MileTo avec Windows"; case "ad_rescue": return "SAUVETAGE PUB AUTO + REPRISE"; case "save_config": return "SAUVER CONFIG"; case "load_config": return "CHARGER CONFIG"; case "config_saved": return "Sauvegarde de configuration enregistrée."; case "config_loaded": return "Configuration sauvegardée restaurée."; case "config_missing": return "Aucune sauvegarde de configuration n'a été trouvée."; case "config_invalid": return "La sauvegarde de configuration n'a pas pu être vérifiée."; case "dns_title": return "DNS TV / APPAREIL CIBLE"; case "dns_should_short": return "doit être :"; case "on_active": return "GUARDIAN ACTIVÉ"; case "instruction_4": return "4. Cliquez sur ACTIVER GUARDIAN.";
                // French contact strings mix accented capitals such as "VÉRIFIER" with plain ones.
                // Each is stored exactly as returned, since L applies no case or accent handling.
                case "contact": return "Contact"; case "contact_title": return "CONTACTER MILETO"; case "contact_email": return "Votre e-mail vérifié"; case "contact_send_code": return "ENVOYER LE CODE"; case "contact_code": return "Code de vérification"; case "contact_verify": return "VÉRIFIER"; case "contact_message": return "Message"; case "contact_send": return "ENVOYER"; case "contact_verified": return "E-mail vérifié. Vous pouvez maintenant envoyer un message."; case "contact_code_sent": return "Code envoyé. Vérifiez votre boîte de réception."; case "contact_not_configured": return "Le service de contact vérifié n’est pas encore configuré."; case "contact_invalid_email": return "Entrez une adresse e-mail valide."; case "contact_enter_code": return "Entrez le code de vérification."; case "contact_enter_message": return "Écrivez d’abord un message."; case "contact_sent": return "Message envoyé. Merci."; case "contact_error": return "Erreur du service de contact. Réessayez.";
            }
            // Matches only the exact literal "Español" with its precomposed ñ. As with French, a
            // name missing its tilde, or written with a decomposed n plus combining tilde, does
            // not match and yields the raw key.
            if (lang == "Español") switch (key) {
                case "language": return "IDIOMA";
                case "target": return "TV / DISPOSITIVO OBJETIVO";
                case "scan": return "ESCANEAR RED";
                case "scanning": return "ESCANEANDO...";
                case "save": return "GUARDAR OBJETIVO";
                case "copy": return "COPIAR DNS";
                case "dns_should": return "DNS del TV:";
                case "auto": return "Iniciar el escaneo activo automáticamente con Guardian";
                case "on": return "ACTIVAR GUARDIAN";
                case "off": return "DESACTIVAR GUARDIAN";
                case "start_scan": return "INICIAR ESCANEO ACTIVO";
                case "stop_scan": return "DETENER ESCANEO ACTIVO";
                case "ad_now": return "ACABA DE APARECER UN ANUNCIO";
                case "view": return "VER REGISTRO";
                case "clear": return "LIMPIAR";
                case "block": return "BLOQUEAR SELECCIONADO";
                case "allow": return "PERMITIR SELECCIONADO";
                case "clean": return "LIMPIAR MOTORES ANTIGUOS";
                case "status_on": return "GUARDIAN ESTÁ ACTIVADO";
                case "status_off": return "GUARDIAN ESTÁ DESACTIVADO";
                case "status_engine_off": return "MOTOR GUARDIAN APAGADO";
                // "Supr" is the Spanish keyboard label for Delete. The string is only text
                // describing shortcuts and has no effect on how keys behave.
                case "shortcut": return "B o Supr = BLOQUEAR | A = PERMITIR | Ctrl+S = INICIAR ESCANEO | Ctrl+C = LIMPIAR";
                case "copied": return "DNS del TV copiado:";
                case "invalid_ip": return "Introduce una dirección IPv4 válida para el TV.";
                case "broadcast": return "parece una dirección de red/broadcast.";
                case "target_saved": return "Objetivo guardado:";
                case "tv_dns": return "En el TV configura manualmente el DNS como:";
                case "scan_failed": return "El escaneo falló. Introduce manualmente la IP del TV.";
                case "no_arp": return "No se encontraron dispositivos ARP - introduce la IP del TV manualmente";
                case "port53": return "Guardian no pudo usar el puerto DNS 53.";
                case "other_engine": return "Puede que otro motor DNS de prueba siga ejecutándose.";
                case "click_clean": return "Pulsa LIMPIAR MOTORES ANTIGUOS e inténtalo de nuevo.";
                case "active_scan_error": return "El escaneo activo necesita permisos de Administrador y Windows pktmon.";
                // The Spanish text keeps the same CRLF pair breaks between its two paragraphs and
                // the same fixed "30" as the other language blocks.
                case "no_candidates": return "No se vieron candidatos DNS que no fueran contenido en los últimos 30 segundos.\r\n\r\nSi el anuncio fue insertado en una transmisión googlevideo ya abierta, el DNS puede no mostrar un dominio de anuncios separado.";
                case "selected": return "Seleccionado:";
                case "block_exact": return "¿Bloquear exactamente este dominio?";
                case "added_block": return "Añadido a la lista de bloqueo personalizada:";
                case "new_dns_block": return "Las nuevas solicitudes DNS para este dominio se bloquearán mientras Guardian esté activado.";
                case "select_row": return "Selecciona primero una o varias filas de dominio.";
                case "custom_block": return "BLOQUEO personalizado añadido:";
                case "custom_allow": return "PERMISO personalizado añadido:";
                case "old_stopped": return "Motores de prueba antiguos Guardian/ADTRIGGER PowerShell detenidos:";
                case "old_detail": return "Solo se atacaron procesos cuya línea de comandos contenía TVFilter.ps1 o DnsEngine.ps1.";
                case "candidate_title": return "ACABA DE APARECER UN ANUNCIO - últimos 30 segundos";
                case "candidate_info": return "Dominios vistos en los últimos 30 segundos. Los dominios publicitarios de alta confianza aparecen primero.";
                case "use_domain": return "USAR DOMINIO SELECCIONADO";
                case "cancel": return "CANCELAR";
                case "multi_block_result": return "Dominios bloqueados:";
                case "multi_allow_result": return "Dominios permitidos:";
                case "skipped": return "Omitidos/protegidos:";
                // Spanish questions open with an inverted question mark inside the literal, for
                // example in "confirm_all". L returns that punctuation untouched.
                case "select_all": return "SELECCIONAR TODO"; case "block_all": return "BLOQUEAR TODO LO MOSTRADO"; case "confirm_all_title": return "BLOQUEAR TODO LO MOSTRADO"; case "confirm_all": return "¿Bloquear todos los dominios únicos mostrados excepto los dominios de contenido protegidos? Esto puede afectar apps o servicios si aparecen dominios no relacionados."; case "blocked_all": return "Dominios mostrados bloqueados:"; case "protected_skipped": return "Dominios de contenido protegidos omitidos:"; case "undo": return "DESHACER ÚLTIMO BLOQUEO"; case "mobile": return "MÓVIL / TELÉFONO"; case "instructions_title": return "INSTRUCCIONES"; case "instruction_1": return "1. Pulsa ESCANEAR RED y selecciona tu TV / dispositivo."; case "instruction_2": return "2. Pulsa GUARDAR OBJETIVO y configura el DNS del dispositivo con la dirección en negrita."; case "instruction_3": return "3. Elige SOLO TV o TODA LA CASA."; case "startup_windows": return "Iniciar MileTo con Windows"; case "ad_rescue": return "RESCATE DE ANUNCIOS + REANUDAR"; case "save_config": return "GUARDAR CONFIG"; case "load_config": return "CARGAR CONFIG"; case "config_saved": return "Copia de configuración guardada."; case "config_loaded": return "Configuración guardada restaurada."; case "config_missing": return "No se encontró una copia de configuración guardada."; case "config_invalid": return "No se pudo verificar la copia de configuración."; case "dns_title": return "DNS TV / DISPOSITIVO DESTINO"; case "dns_should_short": return "debe ser:"; case "on_active": return "GUARDIAN ACTIVADO"; case "instruction_4": return "4. Pulsa ACTIVAR GUARDIAN.";
                case "contact": return "Contacto"; case "contact_title": return "CONTACTAR MILETO"; case "contact_email": return "Tu correo verificado"; case "contact_send_code": return "ENVIAR CÓDIGO"; case "contact_code": return "Código de verificación"; case "contact_verify": return "VERIFICAR"; case "contact_message": return "Mensaje"; case "contact_send": return "ENVIAR"; case "contact_verified": return "Correo verificado. Ya puedes enviar un mensaje."; case "contact_code_sent": return "Código enviado. Revisa tu bandeja de entrada."; case "contact_not_configured": return "El servicio de contacto verificado aún no está configurado."; case "contact_invalid_email": return "Introduce un correo válido."; case "contact_enter_code": return "Introduce el código de verificación."; case "contact_enter_message": return "Escribe primero un mensaje."; case "contact_sent": return "Mensaje enviado. Gracias."; case "contact_error": return "Error del servicio de contacto. Inténtalo de nuevo.";
            }
            // "Русский" is written in Cyrillic letters. Ordinal comparison treats a look-alike
            // Latin letter as a different character, so a name typed partly in Latin script would
            // not match and every key would come back raw.
            if (lang == "Русский") switch (key) {
                case "language": return "ЯЗЫК";
                case "target": return "ЦЕЛЕВОЙ ТВ / УСТРОЙСТВО";
                case "scan": return "СКАНИРОВАТЬ СЕТЬ";
                case "scanning": return "СКАНИРОВАНИЕ...";
                case "save": return "СОХРАНИТЬ ЦЕЛЬ";
                case "copy": return "КОПИРОВАТЬ DNS";
                case "dns_should": return "DNS телевизора:";
                case "auto": return "Автоматически запускать активное сканирование с Guardian";
                case "on": return "ВКЛЮЧИТЬ GUARDIAN";
                case "off": return "ВЫКЛЮЧИТЬ GUARDIAN";
                case "start_scan": return "ЗАПУСТИТЬ СКАНИРОВАНИЕ";
                case "stop_scan": return "ОСТАНОВИТЬ СКАНИРОВАНИЕ";
                case "ad_now": return "РЕКЛАМА ТОЛЬКО ЧТО ПОЯВИЛАСЬ";
                case "view": return "ОТКРЫТЬ ЖУРНАЛ";
                case "clear": return "ОЧИСТИТЬ";
                case "block": return "БЛОКИРОВАТЬ ВЫБРАННОЕ";
                case "allow": return "РАЗРЕШИТЬ ВЫБРАННОЕ";
                case "clean": return "ОЧИСТИТЬ СТАРЫЕ ТЕСТЫ";
                case "status_on": return "GUARDIAN ВКЛЮЧЁН";
                case "status_off": return "GUARDIAN ВЫКЛЮЧЕН";
                case "status_engine_off": return "ДВИЖОК GUARDIAN ОСТАНОВЛЕН";
                // Mixes Latin key names with Cyrillic words. Every character is literal, and the
                // Latin "B", "A" and "Ctrl" are ordinary ASCII letters, not Cyrillic look-alikes.
                case "shortcut": return "B или Delete = БЛОК | A = РАЗРЕШИТЬ | Ctrl+S = СТАРТ СКАНА | Ctrl+C = ОЧИСТИТЬ";
                case "copied": return "DNS телевизора скопирован:";
                case "invalid_ip": return "Введите допустимый IPv4-адрес телевизора.";
                case "broadcast": return "похоже на сетевой/broadcast-адрес.";
                case "target_saved": return "Цель сохранена:";
                case "tv_dns": return "На телевизоре вручную укажите DNS:";
                case "scan_failed": return "Сканирование не удалось. Введите IP телевизора вручную.";
                case "no_arp": return "ARP-устройства не найдены - введите IP телевизора вручную";
                case "port53": return "Guardian не смог занять DNS-порт 53.";
                case "other_engine": return "Возможно, ещё работает другой тестовый DNS-движок.";
                case "click_clean": return "Нажмите ОЧИСТИТЬ СТАРЫЕ ТЕСТЫ и повторите.";
                case "active_scan_error": return "Для активного сканирования нужны права администратора и Windows pktmon.";
                // Cyrillic text with the same double CRLF paragraph break and literal "30" as the
                // other versions.
                case "no_candidates": return "За последние 30 секунд не обнаружены DNS-кандидаты вне контента.\r\n\r\nЕсли реклама была вставлена в уже открытый поток googlevideo, отдельный рекламный домен может не появиться в DNS.";
                case "selected": return "Выбрано:";
                case "block_exact": return "Заблокировать именно этот домен?";
                case "added_block": return "Добавлено в пользовательский блок-лист:";
                case "new_dns_block": return "Новые DNS-запросы к этому домену будут блокироваться, пока Guardian включён.";
                case "select_row": return "Сначала выберите одну или несколько строк домена.";
                case "custom_block": return "Добавлена пользовательская БЛОКИРОВКА:";
                case "custom_allow": return "Добавлено пользовательское РАЗРЕШЕНИЕ:";
                case "old_stopped": return "Остановлено старых тестовых Guardian/ADTRIGGER PowerShell процессов:";
                case "old_detail": return "Были затронуты только процессы, в командной строке которых есть TVFilter.ps1 или DnsEngine.ps1.";
                case "candidate_title": return "РЕКЛАМА ТОЛЬКО ЧТО ПОЯВИЛАСЬ - последние 30 секунд";
                case "candidate_info": return "Домены, замеченные за последние 30 секунд. Сначала показаны наиболее вероятные рекламные домены.";
                case "use_domain": return "ИСПОЛЬЗОВАТЬ ВЫБРАННЫЙ ДОМЕН";
                case "cancel": return "ОТМЕНА";
                case "multi_block_result": return "Заблокировано доменов:";
                case "multi_allow_result": return "Разрешено доменов:";
                case "skipped": return "Пропущено/защищено:";
                case "select_all": return "ВЫБРАТЬ ВСЕ"; case "block_all": return "БЛОКИРОВАТЬ ВСЁ НА ЭКРАНЕ"; case "confirm_all_title": return "БЛОКИРОВАТЬ ВСЁ НА ЭКРАНЕ"; case "confirm_all": return "Заблокировать все уникальные отображаемые домены, кроме защищённых доменов контента? Это может нарушить работу приложений или сервисов, если отображаются посторонние домены."; case "blocked_all": return "Заблокировано отображаемых доменов:"; case "protected_skipped": return "Пропущено защищённых доменов контента:"; case "undo": return "ОТМЕНИТЬ ПОСЛЕДНИЙ БЛОК"; case "mobile": return "МОБИЛЬНЫЙ / ТЕЛЕФОН"; case "instructions_title": return "ИНСТРУКЦИИ"; case "instruction_1": return "1. Нажмите СКАНИРОВАТЬ СЕТЬ и выберите ТВ / устройство."; case "instruction_2": return "2. Нажмите СОХРАНИТЬ ЦЕЛЬ и задайте DNS устройства как выделенный адрес выше."; case "instruction_3": return "3. Выберите ТОЛЬКО ТВ или ВЕСЬ ДОМ."; case "startup_windows": return "Запускать MileTo вместе с Windows"; case "ad_rescue": return "АВТОСПАСЕНИЕ РЕКЛАМЫ + ВОЗВРАТ"; case "save_config": return "СОХРАНИТЬ"; case "load_config": return "ЗАГРУЗИТЬ"; case "config_saved": return "Резервная конфигурация сохранена."; case "config_loaded": return "Сохранённая конфигурация восстановлена."; case "config_missing": return "Сохранённая резервная конфигурация не найдена."; case "config_invalid": return "Не удалось проверить резервную конфигурацию."; case "dns_title": return "DNS ТВ / ЦЕЛЕВОЕ УСТРОЙСТВО"; case "dns_should_short": return "должен быть:"; case "on_active": return "GUARDIAN ВКЛЮЧЕН"; case "instruction_4": return "4. Нажмите ВКЛЮЧИТЬ GUARDIAN.";
                case "contact": return "Контакт"; case "contact_title": return "СВЯЗАТЬСЯ С MILETO"; case "contact_email": return "Ваш подтверждённый e-mail"; case "contact_send_code": return "ОТПРАВИТЬ КОД"; case "contact_code": return "Код подтверждения"; case "contact_verify": return "ПОДТВЕРДИТЬ"; case "contact_message": return "Сообщение"; case "contact_send": return "ОТПРАВИТЬ"; case "contact_verified": return "E-mail подтверждён. Теперь можно отправить сообщение."; case "contact_code_sent": return "Код отправлен. Проверьте почту."; case "contact_not_configured": return "Сервис подтверждённого контакта ещё не настроен."; case "contact_invalid_email": return "Введите действительный e-mail."; case "contact_enter_code": return "Введите код подтверждения."; case "contact_enter_message": return "Сначала напишите сообщение."; case "contact_sent": return "Сообщение отправлено. Спасибо."; case "contact_error": return "Ошибка сервиса контакта. Попробуйте снова.";
            }
            // "Srpski" is Latin-script Serbian, so it is matched as plain ASCII letters. Its
            // values still use Latin letters with diacritics such as Č, Š, Ž and Đ, which are
            // returned exactly as stored.
            if (lang == "Srpski") switch (key) {
                case "language": return "JEZIK";
                case "target": return "CILJNI TV / UREĐAJ";
                case "scan": return "SKENIRAJ MREŽU";
                case "scanning": return "SKENIRANJE...";
                case "save": return "SAČUVAJ CILJ";
                case "copy": return "KOPIRAJ DNS";
                case "dns_should": return "DNS na TV-u treba da bude:";
                case "auto": return "Automatski pokreni aktivno skeniranje sa Guardianom";
                case "on": return "UKLJUČI GUARDIAN";
                case "off": return "ISKLJUČI GUARDIAN";
                case "start_scan": return "POKRENI AKTIVNO SKENIRANJE";
                case "stop_scan": return "ZAUSTAVI AKTIVNO SKENIRANJE";
                case "ad_now": return "REKLAMA SE UPRAVO POJAVILA";
                case "view": return "PRIKAŽI LOG";
                case "clear": return "OČISTI";
                case "block": return "BLOKIRAJ IZABRANO";
                case "allow": return "DOZVOLI IZABRANO";
                case "clean": return "OČISTI STARE TEST ENGINE-E";
                case "status_on": return "GUARDIAN JE UKLJUČEN";
                case "status_off": return "GUARDIAN JE ISKLJUČEN";
                case "status_engine_off": return "GUARDIAN ENGINE JE UGAŠEN";
                case "shortcut": return "B ili Delete = BLOKIRAJ | A = DOZVOLI | Ctrl+S = START SKENA | Ctrl+C = OČISTI";
                case "copied": return "Kopiran TV DNS:";
                case "invalid_ip": return "Unesi ispravnu IPv4 adresu TV-a.";
                case "broadcast": return "izgleda kao mrežna/broadcast adresa.";
                case "target_saved": return "Cilj sačuvan:";
                case "tv_dns": return "Na TV-u ručno postavi DNS na:";
                case "scan_failed": return "Skeniranje nije uspelo. Unesi IP TV-a ručno.";
                case "no_arp": return "Nema ARP uređaja - unesi IP TV-a ručno";
                case "port53": return "Guardian nije mogao da preuzme DNS port 53.";
                case "other_engine": return "Moguće je da još radi neki stari test DNS engine.";
                case "click_clean": return "Klikni OČISTI STARE TEST ENGINE-E pa pokušaj ponovo.";
                case "active_scan_error": return "Aktivno skeniranje zahteva Administrator prava i Windows pktmon.";
                // Same structure again: two paragraphs split by a double CRLF, with the 30-second
                // figure fixed in the text.
                case "no_candidates": return "U poslednjih 30 sekundi nisu viđeni DNS kandidati van sadržaja.\r\n\r\nAko je reklama ubačena kroz već otvoren googlevideo stream, DNS možda neće pokazati poseban reklamni domen.";
                case "selected": return "Izabrano:";
                case "block_exact": return "Blokirati baš ovaj domen?";
                case "added_block": return "Dodato na posebnu block listu:";
                case "new_dns_block": return "Novi DNS zahtevi za ovaj domen biće blokirani dok je Guardian uključen.";
                case "select_row": return "Prvo izaberi jedan ili više redova sa domenima.";
                case "custom_block": return "Dodat poseban BLOCK:";
                case "custom_allow": return "Dodat poseban ALLOW:";
                case "old_stopped": return "Zaustavljeni stari Guardian/ADTRIGGER PowerShell test engine-i:";
                case "old_detail": return "Gađani su samo procesi čija komandna linija sadrži TVFilter.ps1 ili DnsEngine.ps1.";
                case "candidate_title": return "REKLAMA SE UPRAVO POJAVILA - poslednjih 30 sekundi";
                case "candidate_info": return "Domeni viđeni u prethodnih 30 sekundi. Najverovatniji reklamni domeni su prvi.";
                case "use_domain": return "KORISTI IZABRANI DOMEN";
                case "cancel": return "OTKAŽI";
                case "multi_block_result": return "Blokirano domena:";
                case "multi_allow_result": return "Dozvoljeno domena:";
                case "skipped": return "Preskočeno/zaštićeno:";
                case "select_all": return "IZABERI SVE"; case "block_all": return "BLOKIRAJ SVE PRIKAZANO"; case "confirm_all_title": return "BLOKIRAJ SVE PRIKAZANO"; case "confirm_all": return "Blokirati sve jedinstvene prikazane domene osim zaštićenih content domena? Ovo može poremetiti aplikacije ili servise ako su prikazani nepovezani domeni."; case "blocked_all": return "Blokirano prikazanih domena:"; case "protected_skipped": return "Preskočeno zaštićenih content domena:"; case "undo": return "PONIŠTI POSLEDNJI BLOK"; case "mobile": return "MOBILNI / TELEFON"; case "instructions_title": return "UPUTSTVO"; case "instruction_1": return "1. Klikni SKENIRAJ MREŽU i izaberi TV / uređaj."; case "instruction_2": return "2. Klikni SAČUVAJ CILJ, pa na uređaju postavi DNS na podebljanu adresu iznad."; case "instruction_3": return "3. Izaberi SAMO TV ili CELA KUĆA."; case "startup_windows": return "Pokreni MileTo sa Windows-om"; case "ad_rescue": return "AUTO AD RESCUE + NASTAVI VIDEO"; case "save_config": return "SAČUVAJ CONFIG"; case "load_config": return "UČITAJ CONFIG"; case "config_saved": return "Rezervna konfiguracija je sačuvana."; case "config_loaded": return "Sačuvana konfiguracija je vraćena."; case "config_missing": return "Nije pronađena sačuvana rezervna konfiguracija."; case "config_invalid": return "Sačuvana konfiguracija nije prošla proveru."; case "dns_title": return "TV DNS / CILJNI UREĐAJ"; case "dns_should_short": return "treba biti:"; case "on_active": return "GUARDIAN UKLJUČEN"; case "instruction_4": return "4. Klikni UKLJUČI GUARDIAN.";
                case "contact": return "Kontakt"; case "contact_title": return "KONTAKT MILETO"; case "contact_email": return "Vaš potvrđeni e-mail"; case "contact_send_code": return "POŠALJI KOD"; case "contact_code": return "Verifikacioni kod"; case "contact_verify": return "POTVRDI"; case "contact_message": return "Poruka"; case "contact_send": return "POŠALJI"; case "contact_verified": return "E-mail je potvrđen. Sada možeš poslati poruku."; case "contact_code_sent": return "Kod je poslat. Proveri inbox."; case "contact_not_configured": return "Servis za verifikovani kontakt još nije podešen."; case "contact_invalid_email": return "Unesi važeću e-mail adresu."; case "contact_enter_code": return "Unesi verifikacioni kod."; case "contact_enter_message": return "Prvo napiši poruku."; case "contact_sent": return "Poruka je poslata. Hvala."; case "contact_error": return "Greška kontakt servisa. Pokušaj ponovo.";
            }
            // "中文" is matched ordinally like every other name. A traditional-character or
            // differently written name returns raw keys. Values in this block use full-width
            // punctuation such as "：" and "。", which are separate characters from their ASCII
            // forms and are returned as stored.
            if (lang == "中文") switch (key) {
                case "language": return "语言";
                case "target": return "目标电视 / 设备";
                case "scan": return "扫描局域网";
                case "scanning": return "扫描中...";
                case "save": return "保存目标";
                case "copy": return "复制 DNS";
                case "dns_should": return "电视 DNS 应设为：";
                case "auto": return "启动 Guardian 时自动开始主动扫描";
                case "on": return "开启 GUARDIAN";
                case "off": return "关闭 GUARDIAN";
                case "start_scan": return "开始主动扫描";
                case "stop_scan": return "停止主动扫描";
                case "ad_now": return "刚刚出现广告";
                case "view": return "查看日志";
                case "clear": return "清除";
                case "block": return "阻止所选域名";
                case "allow": return "允许所选域名";
                case "clean": return "清理旧测试引擎";
                case "status_on": return "GUARDIAN 已开启";
                case "status_off": return "GUARDIAN 已关闭";
                case "status_engine_off": return "GUARDIAN 引擎已停止";
                case "shortcut": return "B 或 Delete = 阻止 | A = 允许 | Ctrl+S = 开始扫描 | Ctrl+C = 清理";
                case "copied": return "已复制电视 DNS：";
                case "invalid_ip": return "请输入有效的电视 IPv4 地址。";
                case "broadcast": return "看起来是网络/广播地址。";
                case "target_saved": return "目标已保存：";
                case "tv_dns": return "请在电视上手动将 DNS 设置为：";
                case "scan_failed": return "扫描失败。请手动输入电视 IP。";
                case "no_arp": return "未找到 ARP 设备 - 请手动输入电视 IP";
                case "port53": return "Guardian 无法占用 DNS 端口 53。";
                case "other_engine": return "可能仍有另一个测试 DNS 引擎在运行。";
                // The curly quotation marks inside this value are U+201C and U+201D, not the ASCII
                // double quote. They do not end the C# string literal, so they can appear without
                // escaping. Replacing them with ASCII quotes would require escaping them as \".
                case "click_clean": return "请点击“清理旧测试引擎”后重试。";
                case "active_scan_error": return "主动扫描需要管理员权限和 Windows pktmon。";
                // Chinese text with the same double CRLF paragraph break, the literal "30" and a
                // full-width comma in the middle sentence.
                case "no_candidates": return "过去 30 秒内没有发现非内容类 DNS 候选项。\r\n\r\n如果广告通过已打开的 googlevideo 流插入，DNS 可能不会暴露单独的广告域名。";
                case "selected": return "已选择：";
                case "block_exact": return "阻止这个确切域名吗？";
                case "added_block": return "已加入自定义阻止列表：";
                case "new_dns_block": return "Guardian 开启时，对该域名的新 DNS 请求将被阻止。";
                case "select_row": return "请先选择一个或多个域名行。";
                case "custom_block": return "已添加自定义阻止：";
                case "custom_allow": return "已添加自定义允许：";
                case "old_stopped": return "已停止旧 Guardian/ADTRIGGER PowerShell 测试引擎：";
                case "old_detail": return "只会结束命令行中包含 TVFilter.ps1 或 DnsEngine.ps1 的进程。";
                case "candidate_title": return "刚刚出现广告 - 最近 30 秒";
                case "candidate_info": return "最近 30 秒内看到的域名。高可信度广告域名排在最前。";
                case "use_domain": return "使用所选域名";
                case "cancel": return "取消";
                case "multi_block_result": return "已阻止域名：";
                case "multi_allow_result": return "已允许域名：";
                case "skipped": return "已跳过/受保护：";
                // Packed Chinese line. "block_all" and "confirm_all_title" again share the same
                // text, and "confirm_all" wraps its exception in full-width parentheses that are
                // part of the literal.
                case "select_all": return "全选"; case "block_all": return "阻止全部显示项"; case "confirm_all_title": return "阻止全部显示项"; case "confirm_all": return "阻止所有当前显示的唯一域名（受保护的内容域名除外）？如果列表中有无关域名，这可能会影响应用或服务。"; case "blocked_all": return "已阻止显示域名："; case "protected_skipped": return "已跳过受保护内容域名："; case "undo": return "撤销上次阻止"; case "mobile": return "手机 / 移动端"; case "instructions_title": return "使用说明"; case "instruction_1": return "1. 点击“扫描局域网”，然后选择电视 / 设备。"; case "instruction_2": return "2. 点击“保存目标”，再把该设备的 DNS 设置为上方加粗地址。"; case "instruction_3": return "3. 选择“仅电视”或“全屋”。"; case "startup_windows": return "Windows 启动时运行 MileTo"; case "ad_rescue": return "自动广告拦截 + 恢复播放"; case "save_config": return "保存配置"; case "load_config": return "加载配置"; case "config_saved": return "配置备份已保存。"; case "config_loaded": return "已恢复保存的配置。"; case "config_missing": return "未找到已保存的配置备份。"; case "config_invalid": return "无法验证保存的配置备份。"; case "dns_title": return "电视 DNS / 目标设备"; case "dns_should_short": return "应为："; case "on_active": return "GUARDIAN 已开启"; case "instruction_4": return "4. 点击开启 GUARDIAN。";
                case "contact": return "联系"; case "contact_title": return "联系 MILETO"; case "contact_email": return "已验证邮箱"; case "contact_send_code": return "发送验证码"; case "contact_code": return "验证码"; case "contact_verify": return "验证"; case "contact_message": return "消息"; case "contact_send": return "发送"; case "contact_verified": return "邮箱已验证，现在可以发送消息。"; case "contact_code_sent": return "验证码已发送，请检查收件箱。"; case "contact_not_configured": return "验证联系服务尚未配置。"; case "contact_invalid_email": return "请输入有效的邮箱地址。"; case "contact_enter_code": return "请输入验证码。"; case "contact_enter_message": return "请先填写消息。"; case "contact_sent": return "消息已发送，谢谢。"; case "contact_error": return "联系服务出错，请重试。";
            }
            // "日本語" is compared ordinally like the other names. Only this exact sequence of three
            // characters selects the Japanese block; any other writing falls through to the raw
            // key.
            if (lang == "日本語") switch (key) {
                case "language": return "言語";
                case "target": return "対象テレビ / デバイス";
                case "scan": return "LAN をスキャン";
                case "scanning": return "スキャン中...";
                case "save": return "対象を保存";
                case "copy": return "DNS をコピー";
                case "dns_should": return "テレビの DNS：";
                case "auto": return "Guardian と同時にアクティブスキャンを自動開始";
                case "on": return "GUARDIAN をオン";
                case "off": return "GUARDIAN をオフ";
                case "start_scan": return "アクティブスキャン開始";
                case "stop_scan": return "アクティブスキャン停止";
                case "ad_now": return "広告が今表示された";
                case "view": return "ログを見る";
                case "clear": return "クリア";
                case "block": return "選択ドメインをブロック";
                case "allow": return "選択ドメインを許可";
                case "clean": return "古いテストエンジンを停止";
                case "status_on": return "GUARDIAN はオン";
                case "status_off": return "GUARDIAN はオフ";
                case "status_engine_off": return "GUARDIAN エンジン停止";
                // The Japanese shortcut text keeps "Delete", "Ctrl+S" and "Ctrl+C" in ASCII. L
                // only returns the string and does nothing with the keys it names.
                case "shortcut": return "B または Delete = ブロック | A = 許可 | Ctrl+S = スキャン開始 | Ctrl+C = クリーン";
                case "copied": return "テレビ DNS をコピーしました：";
                case "invalid_ip": return "テレビの有効な IPv4 アドレスを入力してください。";
                case "broadcast": return "ネットワーク/ブロードキャストアドレスのようです。";
                case "target_saved": return "対象を保存しました：";
                case "tv_dns": return "テレビで DNS を手動設定してください：";
                case "scan_failed": return "スキャンに失敗しました。テレビの IP を手動入力してください。";
                case "no_arp": return "ARP デバイスが見つかりません - テレビ IP を手動入力";
                case "port53": return "Guardian は DNS ポート 53 を使用できませんでした。";
                case "other_engine": return "別のテスト DNS エンジンがまだ動作している可能性があります。";
                case "click_clean": return "古いテストエンジンを停止してから再試行してください。";
                case "active_scan_error": return "アクティブスキャンには管理者権限と Windows pktmon が必要です。";
                // Japanese version of the two-paragraph message, separated by a double CRLF, with
                // the fixed "30".
                case "no_candidates": return "過去 30 秒に非コンテンツ DNS 候補は見つかりませんでした。\r\n\r\n広告が既に開いている googlevideo ストリームに挿入された場合、DNS では別の広告ドメインが見えないことがあります。";
                case "selected": return "選択：";
                // Ends with a full-width question mark, a different character from "?". L returns
                // it unchanged.
                case "block_exact": return "このドメインだけをブロックしますか？";
                case "added_block": return "カスタムブロックリストに追加：";
                case "new_dns_block": return "Guardian がオンの間、このドメインへの新しい DNS 要求はブロックされます。";
                case "select_row": return "先に 1 つ以上のドメイン行を選択してください。";
                case "custom_block": return "カスタムブロックを追加：";
                case "custom_allow": return "カスタム許可を追加：";
                case "old_stopped": return "停止した旧 Guardian/ADTRIGGER PowerShell テストエンジン：";
                case "old_detail": return "コマンドラインに TVFilter.ps1 または DnsEngine.ps1 を含むプロセスだけを対象にしました。";
                case "candidate_title": return "広告が今表示された - 過去 30 秒";
                case "candidate_info": return "過去 30 秒に確認されたドメイン。広告の可能性が高いものを先頭に表示します。";
                case "use_domain": return "選択ドメインを使用";
                case "cancel": return "キャンセル";
                case "multi_block_result": return "ブロックしたドメイン：";
                case "multi_allow_result": return "許可したドメイン：";
                case "skipped": return "スキップ/保護：";
                // Packed Japanese line following the same key list as the other languages' packed
                // lines. Case order is irrelevant, and each key is still unique within this
                // switch.
                case "select_all": return "すべて選択"; case "block_all": return "表示中をすべてブロック"; case "confirm_all_title": return "表示中をすべてブロック"; case "confirm_all": return "保護されたコンテンツドメインを除き、現在表示されている一意のドメインをすべてブロックしますか？無関係なドメインが表示されている場合、アプリやサービスが動作しなくなる可能性があります。"; case "blocked_all": return "ブロックした表示ドメイン："; case "protected_skipped": return "スキップした保護コンテンツドメイン："; case "undo": return "最後のブロックを元に戻す"; case "mobile": return "モバイル / スマホ"; case "instructions_title": return "手順"; case "instruction_1": return "1. LAN をスキャンし、テレビ / デバイスを選択します。"; case "instruction_2": return "2. 対象を保存し、そのデバイスの DNS を上の太字アドレスに設定します。"; case "instruction_3": return "3. テレビのみ / 家全体を選びます。"; case "startup_windows": return "Windows 起動時に MileTo を開始"; case "ad_rescue": return "広告レスキュー + 再生復帰"; case "save_config": return "設定を保存"; case "load_config": return "設定を復元"; case "config_saved": return "設定のバックアップを保存しました。"; case "config_loaded": return "保存した設定を復元しました。"; case "config_missing": return "保存された設定バックアップが見つかりません。"; case "config_invalid": return "保存された設定バックアップを検証できませんでした。"; case "dns_title": return "TV DNS / 対象デバイス"; case "dns_should_short": return "は次の値:"; case "on_active": return "GUARDIAN オン"; case "instruction_4": return "4. GUARDIAN をオンにします。";
                case "contact": return "お問い合わせ"; case "contact_title": return "MILETO へ連絡"; case "contact_email": return "確認済みメール"; case "contact_send_code": return "コード送信"; case "contact_code": return "確認コード"; case "contact_verify": return "確認"; case "contact_message": return "メッセージ"; case "contact_send": return "送信"; case "contact_verified": return "メール確認済みです。メッセージを送信できます。"; case "contact_code_sent": return "確認コードを送信しました。受信箱を確認してください。"; case "contact_not_configured": return "確認付きお問い合わせサービスはまだ設定されていません。"; case "contact_invalid_email": return "有効なメールアドレスを入力してください。"; case "contact_enter_code": return "確認コードを入力してください。"; case "contact_enter_message": return "先にメッセージを入力してください。"; case "contact_sent": return "メッセージを送信しました。ありがとうございます。"; case "contact_error": return "お問い合わせサービスのエラーです。もう一度お試しください。";
            }
            // "Tiếng Việt" contains a space and several stacked diacritics. The whole string,
            // space included, must match exactly. The blank check does not trim, so " Tiếng Việt"
            // misses, and a decomposed spelling of ế or ệ also misses, because ordinal equality
            // compares characters one by one.
            if (lang == "Tiếng Việt") switch (key) {
                case "language": return "NGÔN NGỮ";
                case "target": return "TV / THIẾT BỊ MỤC TIÊU";
                case "scan": return "QUÉT MẠNG LAN";
                case "scanning": return "ĐANG QUÉT...";
                case "save": return "LƯU MỤC TIÊU";
                case "copy": return "SAO CHÉP DNS";
                case "dns_should": return "DNS của TV nên là:";
                case "auto": return "Tự động chạy Quét chủ động cùng Guardian";
                case "on": return "BẬT GUARDIAN";
                case "off": return "TẮT GUARDIAN";
                case "start_scan": return "BẮT ĐẦU QUÉT CHỦ ĐỘNG";
                case "stop_scan": return "DỪNG QUÉT CHỦ ĐỘNG";
                case "ad_now": return "QUẢNG CÁO VỪA XUẤT HIỆN";
                case "view": return "XEM NHẬT KÝ";
                case "clear": return "XÓA";
                case "block": return "CHẶN MỤC ĐÃ CHỌN";
                case "allow": return "CHO PHÉP MỤC ĐÃ CHỌN";
                case "clean": return "DỌN ENGINE THỬ NGHIỆM CŨ";
                case "status_on": return "GUARDIAN ĐANG BẬT";
                case "status_off": return "GUARDIAN ĐANG TẮT";
                case "status_engine_off": return "ENGINE GUARDIAN ĐÃ DỪNG";
                case "shortcut": return "B hoặc Delete = CHẶN | A = CHO PHÉP | Ctrl+S = BẮT ĐẦU QUÉT | Ctrl+C = DỌN";
                case "copied": return "Đã sao chép DNS TV:";
                case "invalid_ip": return "Hãy nhập địa chỉ IPv4 hợp lệ cho TV.";
                case "broadcast": return "có vẻ là địa chỉ mạng/broadcast.";
                case "target_saved": return "Đã lưu mục tiêu:";
                case "tv_dns": return "Trên TV, hãy đặt DNS thủ công thành:";
                case "scan_failed": return "Quét thất bại. Hãy nhập IP TV thủ công.";
                case "no_arp": return "Không tìm thấy thiết bị ARP - nhập IP TV thủ công";
                case "port53": return "Guardian không thể chiếm cổng DNS 53.";
                case "other_engine": return "Có thể một engine DNS thử nghiệm khác vẫn đang chạy.";
                case "click_clean": return "Nhấn DỌN ENGINE THỬ NGHIỆM CŨ rồi thử lại.";
                case "active_scan_error": return "Quét chủ động cần quyền Quản trị viên và Windows pktmon.";
                // Vietnamese text with the same double CRLF paragraph layout and literal "30" as
                // every other block.
                case "no_candidates": return "Không thấy ứng viên DNS ngoài nội dung trong 30 giây qua.\r\n\r\nNếu quảng cáo được chèn qua luồng googlevideo đã mở, DNS có thể không hiển thị một tên miền quảng cáo riêng.";
                case "selected": return "Đã chọn:";
                case "block_exact": return "Chặn chính xác tên miền này?";
                case "added_block": return "Đã thêm vào danh sách chặn tùy chỉnh:";
                case "new_dns_block": return "Các yêu cầu DNS mới tới tên miền này sẽ bị chặn khi Guardian đang bật.";
                case "select_row": return "Hãy chọn một hoặc nhiều dòng tên miền trước.";
                case "custom_block": return "Đã thêm CHẶN tùy chỉnh:";
                case "custom_allow": return "Đã thêm CHO PHÉP tùy chỉnh:";
                case "old_stopped": return "Đã dừng các engine thử nghiệm Guardian/ADTRIGGER PowerShell cũ:";
                case "old_detail": return "Chỉ các tiến trình có TVFilter.ps1 hoặc DnsEngine.ps1 trong dòng lệnh mới bị tác động.";
                case "candidate_title": return "QUẢNG CÁO VỪA XUẤT HIỆN - 30 giây gần nhất";
                case "candidate_info": return "Các tên miền được thấy trong 30 giây gần nhất. Tên miền quảng cáo có độ tin cậy cao được đưa lên trước.";
                case "use_domain": return "DÙNG TÊN MIỀN ĐÃ CHỌN";
                case "cancel": return "HỦY";
                case "multi_block_result": return "Tên miền đã chặn:";
                case "multi_allow_result": return "Tên miền đã cho phép:";
                case "skipped": return "Đã bỏ qua/được bảo vệ:";
                // Packed Vietnamese line. "block_all" and "confirm_all_title" share their text
                // here as well, so a change meant for both must be made to both.
                case "select_all": return "CHỌN TẤT CẢ"; case "block_all": return "CHẶN TẤT CẢ ĐANG HIỂN THỊ"; case "confirm_all_title": return "CHẶN TẤT CẢ ĐANG HIỂN THỊ"; case "confirm_all": return "Chặn mọi tên miền duy nhất đang hiển thị ngoại trừ các tên miền nội dung được bảo vệ? Việc này có thể làm hỏng ứng dụng hoặc dịch vụ nếu danh sách có tên miền không liên quan."; case "blocked_all": return "Tên miền hiển thị đã chặn:"; case "protected_skipped": return "Tên miền nội dung được bảo vệ đã bỏ qua:"; case "undo": return "HOÀN TÁC CHẶN GẦN NHẤT"; case "mobile": return "DI ĐỘNG / ĐIỆN THOẠI"; case "instructions_title": return "HƯỚNG DẪN"; case "instruction_1": return "1. Nhấn QUÉT MẠNG LAN rồi chọn TV / thiết bị."; case "instruction_2": return "2. Nhấn LƯU MỤC TIÊU, sau đó đặt DNS của thiết bị thành địa chỉ in đậm phía trên."; case "instruction_3": return "3. Chọn CHỈ TV hoặc TOÀN NHÀ."; case "startup_windows": return "Khởi chạy MileTo cùng Windows"; case "ad_rescue": return "CỨU QUẢNG CÁO + PHỤC HỒI"; case "save_config": return "LƯU CẤU HÌNH"; case "load_config": return "TẢI CẤU HÌNH"; case "config_saved": return "Đã lưu bản sao cấu hình."; case "config_loaded": return "Đã khôi phục cấu hình đã lưu."; case "config_missing": return "Không tìm thấy bản sao cấu hình đã lưu."; case "config_invalid": return "Không thể xác minh bản sao cấu hình đã lưu."; case "dns_title": return "DNS TV / THIẾT BỊ ĐÍCH"; case "dns_should_short": return "phải là:"; case "on_active": return "GUARDIAN ĐANG BẬT"; case "instruction_4": return "4. Nhấn BẬT GUARDIAN.";
                case "contact": return "Liên hệ"; case "contact_title": return "LIÊN HỆ MILETO"; case "contact_email": return "Email đã xác minh"; case "contact_send_code": return "GỬI MÃ"; case "contact_code": return "Mã xác minh"; case "contact_verify": return "XÁC MINH"; case "contact_message": return "Tin nhắn"; case "contact_send": return "GỬI"; case "contact_verified": return "Email đã được xác minh. Bây giờ bạn có thể gửi tin nhắn."; case "contact_code_sent": return "Đã gửi mã. Hãy kiểm tra hộp thư."; case "contact_not_configured": return "Dịch vụ liên hệ có xác minh chưa được cấu hình."; case "contact_invalid_email": return "Hãy nhập địa chỉ email hợp lệ."; case "contact_enter_code": return "Hãy nhập mã xác minh."; case "contact_enter_message": return "Hãy viết tin nhắn trước."; case "contact_sent": return "Tin nhắn đã được gửi. Cảm ơn."; case "contact_error": return "Lỗi dịch vụ liên hệ. Vui lòng thử lại.";
            }
            // Reached when no language literal matched, or when the matching block had no case for
            // the key. The key is returned as given, so L("Français", "unknown") yields "unknown"
            // and an empty key yields an empty string. A null key matches no case label in any
            // switch and reaches this line, so the method returns null.
            return key;
        }
    }
}
