-- The local database: the error log written by BusinessLayerPOS_Logging.
CREATE TABLE Error (
    Id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    LoggedAt timestamp NOT NULL DEFAULT now(),
    AppName text,
    ModuleAssembly text,
    ModuleClass text,
    ModuleMethod text,
    ExceptionType text,
    ExceptionMessage text,
    ExceptionInnerType text,
    ExceptionInnerMessage text,
    ExceptionInnerInnerType text,
    ExceptionInnerInnerMessage text,
    ExceptionInnerInnerInnerType text,
    ExceptionInnerInnerInnerMessage text,
    StackTrace text,
    StoreId uuid,
    TerminalId uuid,
    ShiftId uuid,
    UserId uuid
);
