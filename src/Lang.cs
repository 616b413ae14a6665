/*
 * Returns the launcher's user-facing texts in Spanish, Portuguese or English, chosen once from the
 * Windows display language. Init reads the current UI culture and stores a language code in a
 * shared static field. T then uses that code to pick one column from a fixed table keyed by short
 * ids. Until Init runs, T answers in Spanish. Some entries carry {0} and {1} placeholders in .NET
 * composite format style, so the strings still need formatting with the matching arguments after
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BraraTix
{
    // Textos según el idioma de Windows: español (por defecto), portugués o inglés.
    public static class Lang
    {
        /// <summary>
        /// Starts as "es" so that T already returns Spanish strings if it is called before Init;
        /// Init overwrites this value.
        /// </summary>
        private static string lang = "es";

        /// <summary>
        /// Can be called again to re-read the culture; each call replaces the stored code, and T
        /// picks up the new one on its next lookup.
        /// </summary>
        public static void Init()
        {
            // TwoLetterISOLanguageName drops the region, so "pt-BR" and "pt-PT" both give "pt",
            // and "es-MX" gives "es"; lowercasing guards the string comparisons that follow.
            string l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // Only "pt", "es" and "en" are kept as they are; any other language, for example "fr"
            // or "de", falls back to "es".
            lang = (l == "pt" ? "pt" : (l == "es" ? "es" : (l == "en" ? "en" : "es")));
        }

        /// <summary>
        /// Looks up the key in the table, then picks the column matching the current language. For
        /// example, with lang "en", T("play") gives "PLAY", and T("eta") gives "~{0} left", which
        /// the caller still has to fill in.
        /// </summary>
        public static string T(string key)
        {
            string[] v;
            // Handing back the key itself instead of throwing means a missing entry shows up as
            // its raw id in the interface rather than stopping the launcher.
            if (!Texts.TryGetValue(key, out v)) return key; // faltaba la clave: nunca debe pasar
            // Column order is fixed at 0 Spanish, 1 Portuguese, 2 English; any code other than
            // "pt" or "en" reads column 0.
            return v[lang == "pt" ? 1 : (lang == "en" ? 2 : 0)];
        }

        /// <summary>
        /// Every array must hold exactly three strings in Spanish, Portuguese, English order,
        /// because a shorter array makes T throw IndexOutOfRangeException for the later columns.
        /// Keys are compared with the default case-sensitive comparer. A repeated key in this
        /// initializer throws while the class is being set up, which makes every use of Lang fail.
        /// Translations of one key should keep the same placeholders, since the same format
        /// arguments are used whichever column is picked.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            // Botones y barra
            {"play", new[]{"JUGAR","JOGAR","PLAY"}},
            {"install", new[]{"INSTALAR","INSTALAR","INSTALL"}},
            {"createacc", new[]{"CREAR CUENTA","CRIAR CONTA","CREATE ACCOUNT"}},
            {"eta", new[]{"faltan ~{0}","faltam ~{0}","~{0} left"}},
            {"lessmin", new[]{"menos de 1 min","menos de 1 min","less than 1 min"}},
            {"diskfree", new[]{"Disco {0} {1} libres","Disco {0} {1} livres","Disk {0} {1} free"}},
            {"disklow", new[]{"(se necesitan ~{0})","(necessário ~{0})","(~{0} needed)"}},
            {"folderlater", new[]{"Carpeta: la eliges al presionar INSTALAR","Pasta: você escolhe ao clicar em INSTALAR","Folder: you choose it when you press INSTALL"}},
            {"openfolder", new[]{"Abrir carpeta","Abrir pasta","Open folder"}},
            {"tipweb", new[]{"Crea tu cuenta gratis en braratix.com","Crie sua conta grátis em braratix.com","Create your free account at braratix.com"}},
            {"repair", new[]{"Reparar","Reparar","Repair"}},
            // Estado (lo que se escribe en la seccion de progreso)
            {"connecting", new[]{"Conectando con el servidor...","Conectando ao servidor...","Connecting to server..."}},
            {"verify", new[]{"Verificando archivos...","Verificando arquivos...","Checking files..."}},
            {"verifydeep", new[]{"Reparando: revisando cada archivo a fondo...","Reparando: verificando cada arquivo...","Repairing: checking every file..."}},
            {"downloading", new[]{"Descargando {0} archivo(s) ({1})...","Baixando {0} arquivo(s) ({1})...","Downloading {0} file(s) ({1})..."}},
            {"uptodate", new[]{"El juego está actualizado. ¡Listo para jugar!","O jogo está atualizado. Pronto para jogar!","Game is up to date. Ready to play!"}},
            {"updated", new[]{"Listo: {0} archivo(s) actualizado(s). ¡A jugar!","Pronto: {0} arquivo(s) atualizado(s). Bom jogo!","Done: {0} file(s) updated. Have fun!"}},
            {"someerrors", new[]{"No se pudieron descargar {0} archivo(s). Presiona Reparar para reintentar.","Não foi possível baixar {0} arquivo(s). Clique em Reparar.","{0} file(s) failed. Press Repair to retry."}},
            {"cancelled", new[]{"Cancelado.","Cancelado.","Cancelled."}},
            {"noconn", new[]{"No se pudo conectar con el servidor de actualizaciones. Revisa tu internet.","Não foi possível conectar ao servidor de atualização.","Could not reach the update server. Check your internet."}},
            {"badsig", new[]{"La lista de archivos no es auténtica (firma inválida).","Lista de arquivos inválida (assinatura).","File list is not authentic (bad signature)."}},
            {"corrupt", new[]{"archivo dañado al descargar","arquivo corrompido","corrupted download"}},
            {"locked", new[]{"el archivo está en uso: cierra el juego e intenta de nuevo","arquivo em uso: feche o jogo","file in use: close the game and retry"}},
            {"noperm", new[]{"sin permiso para escribir en la carpeta","sem permissão na pasta","no permission to write in the folder"}},
            {"selfupdate", new[]{"Actualizando el launcher...","Atualizando o launcher...","Updating the launcher..."}},
            {"notinstalled", new[]{"Juego no instalado. Presiona Instalar para descargarlo automáticamente.","Jogo não instalado. Clique em Instalar.","Game not installed. Press Install to download it."}},
            {"gamerunning", new[]{"El juego está abierto: se omitió la actualización.","O jogo está aberto: atualização ignorada.","Game is running: update skipped."}},
            {"choosefolder", new[]{"Elige la carpeta donde instalar BraraTix (se recomienda C:\\BraraTix):","Escolha a pasta para instalar o BraraTix:","Choose the folder to install BraraTix:"}},
            {"progfiles", new[]{"Mejor no instales en 'Archivos de programa' (Windows bloquea las actualizaciones ahí). ¿Usar C:\\BraraTix?","Evite 'Arquivos de Programas'. Usar C:\\BraraTix?","Avoid 'Program Files'. Use C:\\BraraTix instead?"}},
            {"nospace", new[]{"No hay espacio suficiente en el disco. Se necesitan unos {0}.","Espaço insuficiente. Necessário {0}.","Not enough disk space. About {0} needed."}},
            {"installdone", new[]{"¡Instalación completa! Se crearon 2 accesos directos en el escritorio:\n\n• BraraTix Launcher: revisa actualizaciones y luego juegas.\n• BraraTix - Jugar: abre el juego directo.\n\nCuando haya una actualización del servidor, abre el Launcher.","Instalação concluída! Foram criados 2 atalhos na área de trabalho:\n\n• BraraTix Launcher: verifica atualizações e depois você joga.\n• BraraTix - Jugar: abre o jogo direto.\n\nQuando houver uma atualização do servidor, abra o Launcher.","Install complete! 2 desktop shortcuts were created:\n\n• BraraTix Launcher: checks for updates, then you play.\n• BraraTix - Jugar: opens the game directly.\n\nWhen the server has an update, open the Launcher."}},
            {"installdonewine", new[]{"¡Instalación completa!\n\nCierra esta ventana de Windows y vuelve a Winlator: en «Shortcuts» ya tienes:\n\n• BraraTix Launcher: revisa actualizaciones y luego juegas (úsalo siempre).\n• BraraTix - Jugar: abre el juego directo.","Instalação concluída!\n\nFeche esta janela do Windows e volte ao Winlator: em «Shortcuts» você já tem:\n\n• BraraTix Launcher: verifica atualizações e depois você joga (use sempre).\n• BraraTix - Jugar: abre o jogo direto.","Install complete!\n\nClose this Windows screen and go back to Winlator: in «Shortcuts» you now have:\n\n• BraraTix Launcher: checks for updates, then you play (always use it).\n• BraraTix - Jugar: opens the game directly."}},
            {"confirmrepair", new[]{"Reparar revisa todo el cliente a fondo y reemplaza cualquier archivo dañado o faltante. Tus opciones y teclas no se tocan. ¿Continuar?","Reparar verifica todo o cliente. Suas opções não serão alteradas. Continuar?","Repair checks the whole client and replaces damaged or missing files. Your settings are kept. Continue?"}},
            {"closebusy", new[]{"Se está actualizando. ¿Seguro que quieres salir? (se continuará la próxima vez)","Atualizando. Sair mesmo assim?","Updating. Exit anyway? (it will resume next time)"}},
            {"gamenotfound", new[]{"No se encontró el juego. Presiona Reparar.","Jogo não encontrado. Clique em Reparar.","Game not found. Press Repair."}},
            {"client", new[]{"Cliente","Cliente","Client"}},
            {"error", new[]{"Error","Erro","Error"}},
        };
    }
}
