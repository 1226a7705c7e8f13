-- The tables of the main database that AfwPubSubService reads.
CREATE TABLE afwenrollment (
    customer_id_afwenrollment VARCHAR(256) NOT NULL,
    enterprise_id_afwenrollment VARCHAR(256),
    serviceacountemailid_afwenrollment VARCHAR(256),
    serviceaccountprivatekey_afwenrollment TEXT,
    pubsub_topic_afwenrollment VARCHAR(256),
    domain_afwenrollment VARCHAR(256)
);

CREATE TABLE customer (
    customer_id_customer VARCHAR(256) NOT NULL,
    dns_customer VARCHAR(256)
);
