namespace Galberio.Client
{
    /// <summary>What a refusal from the server means, in the player's words.</summary>
    public static class Refusals
    {
        /// <summary>
        /// The line for the error code the server sent; with a code it does not know, or none, a
        /// line chosen by the HTTP status.
        /// </summary>
        public static string Explain(string code, int status) => code switch
        {
            "bad_request" => "Il server non ha capito la richiesta.",
            "email_taken" => "Questa email ha gia' un account.",
            "handle_taken" => "Questo nome e' gia' usato da qualcun altro.",
            "bad_credentials" => "Email o password sbagliate.",
            "bad_token" => "Il tuo accesso e' scaduto. Entra di nuovo.",
            "no_team" => "Non hai ancora salvato una squadra.",
            "bad_team" => "Il server non ha potuto leggere la squadra.",
            _ => status switch
            {
                401 or 403 => "Il server non ti ha riconosciuto.",
                404 => "Il server non conosce questa richiesta.",
                >= 500 => $"Il server ha avuto un problema ({status}).",
                _ => $"Il server ha rifiutato la richiesta ({status}).",
            },
        };
    }
}
