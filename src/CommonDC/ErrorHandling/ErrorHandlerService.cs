using DSLCommon.ErrorHandling;
using AllaZa.SQLQM;
using System;

namespace AllaZa.CommonDC.ErrorHandling
{
    /// <summary>
    /// Checks request inputs and builds the typed StorageException messages; H is only passed
    /// through to the logger to identify the calling class.
    /// </summary>
    public class ErrorHandlerService<H>
    {

        /// <summary>
        /// Two checks run in order: the format check comes first, so no database lookup is made for
        /// a malformed GUID.
        /// </summary>
        public static void validGuidCompany(string guid, string method, H className)
        {
            Guid uuid;
            string msg = string.Empty;

            //Validacion de formato del guid
            if (!Guid.TryParse(guid, out uuid))
            {
                msg = string.Format("{0} - {1}", method, "El GUID de la empresa no tiene el formato correcto");
                LoggerMessage<H>.loggerError(method, "El GUID de la empresa no tiene el formato correcto", className);

                StorageExceptionMsg ex = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.InvalidParam,
                    message = msg,
                    cause = "El GUID de la empresa no tiene el formato correcto",
                    clientMessage = "El GUID de la empresa es inválido",
                    type = StorageErrors.getDescription(AddErrorType.UserError),
                    category = StorageErrors.getDescription(AddErrorCategory.Empresa)
                };
                throw new StorageException(msg, ex);
            }

            //Existencia de la empresa
            DataContext context = new DataContext
            {
                GuidEmpresa = guid
            };

            // A well-formed GUID can still fail here; a company that is not registered gives
            // ConfigNotFound rather than InvalidParam.
            if (!context.existsCompany())
            {
                msg = string.Format("{0} - {1}", method, "La empresa aún no está registrada en el directorio de base de datos");
                LoggerMessage<H>.loggerError(method, "La empresa aún no está registrada en el directorio de base de datos", className);

                StorageExceptionMsg ex = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.ConfigNotFound,
                    message = msg,
                    cause = "La empresa aún no está registrada en el directorio de base de datos",
                    clientMessage = "La empresa aún no se encuentra registrada en el ADD",
                    type = StorageErrors.getDescription(AddErrorType.UserError),
                    category = StorageErrors.getDescription(AddErrorCategory.Empresa)
                };
                throw new StorageException(msg, ex);
            }
        }

        /// <summary>
        /// Only the format is checked here; unlike the company check, the document's existence is
        /// not looked up.
        /// </summary>
        public static void validGuidDocument(string guid, string method, H className)
        {
            Guid uuid;
            string msg = string.Empty;

            if (!Guid.TryParse(guid, out uuid))
            {
                msg = string.Format("{0} - {1}", method, "El GUID del documento no tiene el formato correcto");
                LoggerMessage<H>.loggerError(method, "El GUID del documento no tiene el formato correcto", className);

                StorageExceptionMsg ex = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.ADDDocumentoInput,
                    message = msg,
                    cause = "El GUID del documento no tiene el formato correcto",
                    clientMessage = "El GUID del documento es inválido",
                    type = StorageErrors.getDescription(AddErrorType.UserError),
                    category = StorageErrors.getDescription(AddErrorCategory.Empresa)
                };
                throw new StorageException(msg, ex);
            }
        }

        /// <summary>
        /// Valida si el GUID tiene un formato correcto
        /// </summary>
        /// <param name="guid">Guid a validar</param>
        /// <param name="method">Nombre del método donde se llama la función (cuando sucede el error)</param>
        /// <param name="className">Nombre de la clase donde sucede el error</param>
        public static void validGuid(string guid, string method, H className)
        {
            Guid uuid;
            string msg = string.Empty;

            //Validacion de formato del guid
            if (!Guid.TryParse(guid, out uuid))
            {
                msg = string.Format("{0} - {1}", method, "El GUID no tiene el formato correcto");
                LoggerMessage<H>.loggerError(method, "El GUID no tiene el formato correcto", className);

                StorageExceptionMsg ex = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.HandleADDInput,
                    message = msg,
                    cause = "El GUID no tiene el formato correcto",
                    clientMessage = "El GUID es inválido",
                    type = StorageErrors.getDescription(AddErrorType.UserError),
                    category = StorageErrors.getDescription(AddErrorCategory.Empresa)
                };
                throw new StorageException(msg, ex);
            }
        }

        /// <summary>
        /// Valida si un enum es válido
        /// </summary>
        /// <param name="input">enum a validar</param>
        /// <param name="method">Nombre del método donde se llama la función (cuando sucede el error)</param>
        /// <param name="className">Nombre de la clase donde sucede el error</param>
        public static bool invalidEnum<T>(string input, string method, H className, out T enumType) where T : struct {

            Boolean isValid;

            // Matching ignores case, so "document" and "DOCUMENT" parse to the same value.
            if (!Enum.TryParse(input, true, out enumType)){
                invalidParameter(method, className);
                isValid = false;
            }
            else
            {
                isValid = true;
            }

            return isValid;

        }

        /// <summary>
        /// Returns true on success; a non-numeric or out-of-range input throws through
        /// invalidParameter instead of returning false.
        /// </summary>
        public static bool invalidInt(string input, string method, H className, out int result)
        {

            Boolean isValid;

            if (!int.TryParse(input, out result))
            {
                invalidParameter(method, className);
                isValid = false;
            }
            else
            {
                isValid = true;
            }

            return isValid;

        }

        /// <summary>
        /// Null and "" are rejected by throwing; whitespace-only input such as "  " passes.
        /// </summary>
        public static bool invalidString(string input, string method, H className)
        {
            bool isValid = true;

            if (input == null || input.Equals(""))
            {
                invalidParameter(method, className);
                isValid = false;
            }
            else
            {
                isValid = true;
            }

            return isValid;

        }
        /// <summary>
        /// Envía un StorageException por error de sql service
        /// </summary>
        /// <param name="method">Nombre del método donde se llama la función (cuando sucede el error)</param>
        /// <param name="msg">Mensaje del StorageException</param>
        /// <param name="className">Nombre de la clase donde sucede el error</param>
        /// <returns>La excepección a enviar</returns>
        public static StorageExceptionMsg SqlException(string method, string msg, H className)
        {

            //Loggea el error y envía el mensaje
            msg = string.Format("{0} - {1}", method, msg);

            StorageExceptionMsg sqlError = new StorageExceptionMsg()
            {
                code = ADDERRORCODE.Undefined,
                message = "El servicio SQL que utiliza SACI se encuentra deshabilitado, se recomienda iniciarlo",
                cause = "El servicio SQL que utiliza SACI se encuentra deshabilitado, se recomienda iniciarlo",
                clientMessage = "El servicio SQL que utiliza SACI se encuentra deshabilitado, se recomienda iniciarlo",
                type = StorageErrors.getDescription(AddErrorType.ServerError),
                category = StorageErrors.getDescription(AddErrorCategory.SQL)
            };
            LoggerMessage<H>.loggerError(method, msg, className);

            return sqlError;
        }

        /// <summary>
        /// Envía un StorageException cuando el error es desconocido
        /// </summary>
        /// <param name="method">Nombre del método donde se llama la función (cuando sucede el error)</param>
        /// <param name="msg">Mensaje del StorageException</param>
        /// <param name="className">Nombre de la clase donde sucede el error</param>
        /// <returns>La excepección a enviar</returns>
        public static StorageExceptionMsg defaultException(string method, string msg, H className)
        {

            //Loggea el error y envía el mensaje
            msg = string.Format("{0} - {1}", method, msg);

            StorageExceptionMsg defaultError = new StorageExceptionMsg()
            {
                code = ADDERRORCODE.Undefined,
                message = msg,
                cause = "Ocurrio un error durante el proceso",
                clientMessage = "Error al realizar el proceso",
                type = StorageErrors.getDescription(AddErrorType.ServerError),
                category = StorageErrors.getDescription(AddErrorCategory.SQL)
            };
            LoggerMessage<H>.loggerError(method, msg, className);

            return defaultError;
        }

        /// <summary>
        /// Envía un StorageException por enviar parámetros incorrectos en la petición
        /// </summary>
        /// <param name="method">Nombre del método donde se llama la función (cuando sucede el error)</param>
        /// <param name="className">Nombre de la clase donde sucede el error</param>
        public static void invalidParameter(string method, H className, bool isTag = false)
        {
            var msg = string.Empty;

            msg = string.Format("{0} - {1}", method, isTag ? "Las etiquetas no se encuentran en el diccionario de datos" : "El contenido o algún caracter de la petición es inválido");
            LoggerMessage<H>.loggerError(method, msg, className);

            //Envía la excepción StorageException e imprime el error
            StorageExceptionMsg ex = new StorageExceptionMsg()
            {
                code = isTag ? ADDERRORCODE.ParamsTagsNotFound : ADDERRORCODE.BadInput,
                message = msg,
                cause = isTag ? "Las etiquetas no se encuentran en el diccionario de datos" : "El contenido o algún caracter de la petición es inválido",
                clientMessage = isTag ? "Las etiquetas enviadas son invalidas" : "El contenido de la petición es inválido",
                type = StorageErrors.getDescription(AddErrorType.UserError),
                category = StorageErrors.getDescription(AddErrorCategory.Document)
            };
            throw new StorageException(msg, ex);
        }

        /// <summary>
        /// Throws without writing to the logger, unlike the other validators.
        /// </summary>
        public static void invalidContent(string method, H className)
        {
            string msg = string.Format("{0} - {1}", method, "La ruta del respaldo es invalida");

            //Envía la excepción StorageException
            StorageExceptionMsg ex = new StorageExceptionMsg()
            {
                code = ADDERRORCODE.InvalidBackup,
                message = msg,
                cause = "La ruta del respaldo es invalida",
                clientMessage = "Ruta del respaldo inválido",
                type = StorageErrors.getDescription(AddErrorType.UserError),
                category = StorageErrors.getDescription(AddErrorCategory.Empresa)
            };
            throw new StorageException(msg, ex);
        }

        /// <summary>
        /// Always throws with GenerateQueryError after logging the method-prefixed message.
        /// </summary>
        public static void invalidQuery (string method, string msg, H className) {
            //Loggea el error y envía el mensaje
            msg = string.Format("{0} - {1}", method, msg);

            StorageExceptionMsg queryError = new StorageExceptionMsg()
            {
                code = ADDERRORCODE.GenerateQueryError,
                message = msg,
                cause = "Ocurrio un error al generar la consulta de SQL con los parametros enviados",
                clientMessage = "La consulta se genero con un error",
                type = StorageErrors.getDescription(AddErrorType.UserError),
                category = StorageErrors.getDescription(AddErrorCategory.Empresa)
            };
            LoggerMessage<H>.loggerError(method, msg, className);

            throw new StorageException(msg, queryError);
        }

    }
}
